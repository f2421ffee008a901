/*
 * Builds a request packet with no body, carrying the client disconnect command id, sequence 0 and
 * result code UnknownError.
 */
using BelneVo.Service.PacketBase;

namespace BelneVo.Service.Client.Packet
{
    public class BelneVoDisconnectRequestPkt : CYROTOPacket
    {
        public BelneVoDisconnectRequestPkt() :
            base(PacketType.Request,
                 CommandId.ClientDisconnectRequest,
                 0,
                 ResultCode.UnknownError)
        { }
    }
}
