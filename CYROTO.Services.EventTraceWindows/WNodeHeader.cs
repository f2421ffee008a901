using System.Runtime.InteropServices;

namespace CYROTO.Services.EventTraceWindows
{
    /// <summary>
    /// Header of a trace session's properties; BufferSize counts the whole buffer, names included.
    /// TimeStamp shares its place with the kernel handle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WNodeHeader
    {
        public uint BufferSize;
        public uint ProviderId;
        public ulong HistoricalContext;
        public long TimeStamp;
        public NativeGuid Guid;
        public uint ClientContext;
        public WNodeFlags Flags;

        public override string ToString()
        {
            return string.Format("[WNodeHeader: BufferSize={0}. ProviderId={1}. HistoricalContext={2}. TimeStamp={3}. Guid={4}. ClientContext={5}. Flags={6}]", this.BufferSize, this.ProviderId, this.HistoricalContext, this.TimeStamp, this.Guid, this.ClientContext, this.Flags);
        }
    }
}
