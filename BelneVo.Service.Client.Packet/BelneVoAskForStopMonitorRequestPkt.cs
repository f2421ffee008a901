/*
 * Builds a request packet with no body, tagged with the stop-monitor command id, sequence 0 and
 * result code UnknownError.
 */
using BelneVo.Service.PacketBase;

namespace BelneVo.Service.Client.Packet
{
    public class BelneVoAskForStopMonitorRequestPkt : CYROTOPacket
    {
        public BelneVoAskForStopMonitorRequestPkt()
            : base(PacketType.Request,
                   CommandId.ClientAskForStopMonitorRequest,
                   0,
                   ResultCode.UnknownError)
        {
        }
    }
}
