/*
 * Overlays two 8-byte views, NonStructType and StructType, at offset 0, so writing one rewrites
 * the other; StructType.padding shares bytes 4 to 7 with NonStructType.MapNameOffset.
 */
using System.Runtime.InteropServices;

namespace CYROTO.Services.EventTraceWindows
{
    [StructLayout(LayoutKind.Explicit)]
    public struct AnonymousUnion1
    {
        [FieldOffset(0)]
        public NonStructType NonStructType;

        [FieldOffset(0)]
        public StructType StructType;

        public override string ToString()
        {
            return string.Format("[AnonymousUnion1: NonStructType={0}. StructType={1}]", this.NonStructType, this.StructType);
        }
    }
}
