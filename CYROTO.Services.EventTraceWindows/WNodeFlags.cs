/*
 * Single-bit uint flags with values 0x80000, 0x20000 and 0x100000; because of [Flags],
 * combinations print as lists of names.
 */
using System;

namespace CYROTO.Services.EventTraceWindows
{
    [Flags]
    public enum WNodeFlags : uint
    {
        UseGuidPtr = 524288u,
        TracedGuid = 131072u,
        UseMofPtr = 1048576u
    }
}
