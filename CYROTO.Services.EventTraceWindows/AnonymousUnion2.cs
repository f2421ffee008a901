/*
 * Gives two names to the same two bytes at offset 0, so Count and CountPropertyIndex always hold
 * the same value and ToString prints it twice.
 */
using System;
using System.Runtime.InteropServices;

namespace CYROTO.Services.EventTraceWindows
{
    [StructLayout(LayoutKind.Explicit)]
    public struct AnonymousUnion2
    {
        [FieldOffset(0)]
        public short Count;

        [FieldOffset(0)]
        public short CountPropertyIndex;

        public override string ToString()
        {
            return string.Format("[AnonymousUnion2: Count={0}. CountPropertyIndex={1}]", this.Count, this.CountPropertyIndex);
        }
    }
}
