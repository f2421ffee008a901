/*
 * Handler signature that takes a single NetworkConnectionUpdatedEventArgs and returns nothing.
 */
namespace CYROTO.Services.EventTraceWindows
{
    public delegate void EventTraceEventReceivedAndLoadedDel(NetworkConnectionUpdatedEventArgs eventArgs);
}
