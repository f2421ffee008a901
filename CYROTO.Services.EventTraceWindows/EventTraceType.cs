/*
 * Byte-sized kinds numbered implicitly from Info as 0 up to Checkpoint as 8, so member order fixes
 * each value.
 */
namespace CYROTO.Services.EventTraceWindows
{
    public enum EventTraceType : byte
    {
        Info,
        Start,
        End,
        CollectionStart,
        CollectionEnd,
        Extension,
        Reply,
        Dequeue,
        Checkpoint
    }
}
