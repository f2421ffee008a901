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
                   CommandId.BelneVo_SERVIC_CMD_ASK_FOR_ALL_DATA,
                   0,
                   ResultCode.BELNEVO_SERVICE_CMD_RES_FAILED)
        {
        }
    }
}
