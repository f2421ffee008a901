/*
 * Request is 0 and Response 1, stored as the header's type byte.
 */
namespace BelneVo.Service.PacketBase
{
    public enum PacketType
    {
        Request,
        Response,        
    }
}
