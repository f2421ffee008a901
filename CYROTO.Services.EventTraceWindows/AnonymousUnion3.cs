/*
 * Length and lengthPropertyIndex share the same two bytes at offset 0, so setting either sets
 * both, and ToString prints one number twice.
 */
using System.Runtime.InteropServices;

namespace CYROTO.Services.EventTraceWindows
{
    [StructLayout(LayoutKind.Explicit)]
    public struct AnonymousUnion3
    {
        [FieldOffset(0)]
        public short Length;

        [FieldOffset(0)]
        public short lengthPropertyIndex;

        public override string ToString()
        {
            return string.Format("[AnonymousUnion3: Length={0}. lengthPropertyIndex={1}]", this.Length, this.lengthPropertyIndex);
        }
    }
}
