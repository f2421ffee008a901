using BelneVo.Service.PacketBase;

namespace BelneVo.Service.Client.Packet
{
    /// <summary>
    /// Asks for every tracked connection; carries no body, and the reply is a
    /// BelneVoSendAllDataResponsePkt.
    /// </summary>
    public class BelneVoAskForAllDataRequestPkt : CYROTOPacket
    {
        public BelneVoAskForAllDataRequestPkt()
            : base(PacketType.Request,
                   CommandId.ClientAskForAllDataRequest,
                   0,
                   ResultCode.UnknownError)
        {
        }
    }
}
