/*
 * Sequential copy of the native GUID layout, usable inside marshalled structures, with value
 * equality and a lower-case hex text form.
 */
using System.Linq;
using System.Runtime.InteropServices;

namespace CYROTO.Services.EventTraceWindows
{
    /// <summary>
    /// Native GUID layout. Equality is by value, Data4 included, so two copies of the same GUID are
    /// equal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeGuid
    {
        public uint Data1;
        public ushort Data2;
        public ushort Data3;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data4;

        public override bool Equals(object obj)
        {
            if (!(obj is NativeGuid))
            {
                return false;
            }

            var other = (NativeGuid)obj;
            // Data4 of both sides must be set: a default instance has a null Data4, and
            // SequenceEqual throws on null.
            return Data1 == other.Data1 && Data2 == other.Data2 && Data3 == other.Data3
                && Data4.SequenceEqual(other.Data4);
        }

        public override int GetHashCode()
        {
            // Equal values always share Data1, so hashing on it alone stays consistent with
            // Equals.
            return (int)Data1;
        }

        public override string ToString()
        {
            // Data1 = 0x1A prints as "0000001a"; Data4 prints as 16 hex digits with no dash
            // inside.
            return string.Format("{0:x8}-{1:x4}-{2:x4}-{3}", Data1, Data2, Data3, string.Concat(Data4.Select(b => b.ToString("x2"))));
        }
    }
}
