/*
 * Handler signature that takes a single MessageReceivedEventArgs and returns nothing.
 */
namespace CYROTO.Services.EventTraceWindows
{
    public delegate void EventTraceMessageReceivedDel(MessageReceivedEventArgs eventArgs);
}
