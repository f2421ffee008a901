/*
 * Builds a request packet with no body, carrying the client connect command id, sequence 0 and
 * result code UnknownError.
 */
using BelneVo.Service.PacketBase;
namespace BelneVo.Service.Client.Packet
{
    public class BelneVoConnectRequestPkt : CYROTOPacket
    {
        public BelneVoConnectRequestPkt() :
            base(PacketType.Request,
                 CommandId.ClientConnectRequest,
                 0,
                 ResultCode.UnknownError)
        { }
    }
}
