using BelneVo.Service.PacketBase;

namespace BelneVo.Service.Client.Packet
{
    /// <summary>
    /// Asks the service to stop watching processes; carries no body, and the result starts as
    /// failed.
    /// </summary>
    public class BelneVoAskForStopMonitorRequestPkt : CYROTOPacket
    {
        public BelneVoAskForStopMonitorRequestPkt()
            : base(PacketType.Request,
                   CommandId.BelneVo_SERVIC_CMD_ASK_FOR_STOP_MONITOR,
                   0,
                   ResultCode.BELNEVO_SERVICE_CMD_RES_FAILED)
        {
        }
    }
}
