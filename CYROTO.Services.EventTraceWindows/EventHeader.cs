/*
 * Mirrors the header at the start of a native event record, field for field in sequential layout,
 * so it can be read straight from native memory; ToString prints every field, the nested GUIDs and
 * descriptor through their own ToString.
 */
using System.Runtime.InteropServices;

namespace CYROTO.Services.EventTraceWindows
{
    /// <summary>
    /// First part of the native event record. ProcessorTime stands for the union of the kernel and
    /// user times.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EventHeader
    {
        /// <summary>
        /// Field order and widths must match the native header exactly; moving or resizing a field
        /// shifts every field after it.
        /// </summary>
        public ushort Size;
        public ushort HeaderType;
        public ushort Flags;
        public ushort EventProperty;
        public uint ThreadId;
        public uint ProcessId;
        public long TimeStamp;
        public NativeGuid ProviderId;
        public EventDescriptor EventDescriptor;
        /// <summary>
        /// One ulong holds both halves of the union, so the kernel and user times are not split
        /// apart here.
        /// </summary>
        public ulong ProcessorTime;
        public NativeGuid ActivityId;

        public override string ToString()
        {
            return string.Format("[EventHeader: Size={0}. HeaderType={1}. Flags={2}. EventProperty={3}. ThreadId={4}. ProcessId={5}. TimeStamp={6}. ProviderId={7}. EventDescriptor={8}. ProcessorTime={9}. ActivityId={10}]", this.Size, this.HeaderType, this.Flags, this.EventProperty, this.ThreadId, this.ProcessId, this.TimeStamp,
                this.ProviderId, this.EventDescriptor, this.ProcessorTime, this.ActivityId);
        }
    }
}
