/*
 * Single-bit uint values without [Flags], so a combination such as 1 + 256 = 257 prints as a bare
 * number.
 */
namespace CYROTO.Services.EventTraceWindows
{
    public enum EventTraceFileMode : uint
    {
        None = 0u,
        Sequential = 1u,
        Circular = 2u,
        Append = 4u,
        NewFile = 8u,
        RealTime = 256u
    }
}
