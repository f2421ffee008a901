/*
 * Byte flags; because of [Flags], the value 3 prints as "ProcessorTimeValid, NoTimes".
 */
using System;

namespace CYROTO.Services.EventTraceWindows
{
    [Flags]
    public enum EventTraceFlags : byte
    {
        ProcessorTimeValid = 1,
        NoTimes = 2
    }
}
