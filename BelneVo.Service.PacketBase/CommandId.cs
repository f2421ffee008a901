using System;
using System.Linq;

namespace BelneVo.Service.PacketBase
{
    /// <summary>
    /// Values travel as a 4-byte int on the wire, so existing numbers must not change.
    /// </summary>
    public enum CommandId
    {
        //System command
        Void = 0,
        ServiceConnectRequest = 1,
        ClientConnectRequest = 2,
        ApplicationConnectRequest = 3,
        ServiceDisconnectRequest = 4,
        ClientDisconnectRequest = 5,
        ApplicationDisconnectRequest = 6,

        ServiceLoginRequest = 7,
        ClientLoginRequest = 8,
        ApplicationLoginRequest = 9,

        ServiceLogoutRequest = 10,
        ClientLogoutRequest = 11,
        ApplicationLogoutRequest = 12,

        //User command
        ClientAskForMonitorGameRequest = 13,
        ClientAskForStopMonitorRequest = 14,
        ServiceSendGameServerIpRequest = 15,

        //Client ask for all data from service if change app
        ClientAskForAllDataRequest = 16,
        //Service send back to client all order game server ip
        ServiceSendAllDataRequest = 17,

        //Ping pong
        DataPing = 18,
    }
}
