/*
 * Pairs a property name with an index and a reserved int; PropertyName is marshaled as a pointer
 * to a null-terminated UTF-16 string, so the struct is 12 bytes in 32-bit and 16 in 64-bit
 * processes.
 */
using System.Runtime.InteropServices;

namespace CYROTO.Services.EventTraceWindows
{
    public struct PropertyDataDescriptor
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string PropertyName;

        public int ArrayIndex;

        public int Reserved;

        public override string ToString()
        {
            return string.Format("[PropertyDataDescriptor: PropertyName={0}. ArrayIndex={1}. Reserved={2}]", this.PropertyName, this.ArrayIndex, this.Reserved);
        }
    }
}
