/*
 * Carried as an int32 in the header; UnknownError (0) is the constructors' default result.
 */
namespace BelneVo.Service.PacketBase
{
    public enum ResultCode
    {        
        UnknownError = 0,
        Success,
        InvalidCommandId,
        InvalidPacketData,
        InvalidPacketType,
        InvalidSequence,
        ErrorFromClient,
        EmptyPacket
    }
}
