using BelneVo.Service.PacketBase;

namespace BelneVo.Service.Client.Packet
{
    /// <summary>
    /// Request with an empty body; sequence 0 and a failed result until the service answers.
    /// </summary>
    public class BelneVoDisconnectRequestPkt : CYROTOPacket
    {
        public BelneVoDisconnectRequestPkt() :
            base(PacketType.Request,
                 CommandId.BelneVo_SERVIC_CMD_BELNEVO_DISCONNECT,
                 0,
                 ResultCode.BELNEVO_SERVICE_CMD_RES_FAILED)
        { }
    }
}
