/*
 * Callback handed an event record as a raw pointer, which the handler must marshal itself.
 */
using System;
using System.Security;

namespace CYROTO.Services.EventTraceWindows
{
    [SuppressUnmanagedCodeSecurity]
    public delegate void EventRecordCallback(IntPtr pEventRecord);
}
