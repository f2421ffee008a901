using System.Runtime.InteropServices;

namespace CYROTO.Services.EventTraceWindows
{
    /// <summary>
    /// Identifies one event of a provider; Id is what the tracing helper dispatches on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EventDescriptor
    {
        public ushort Id;
        public byte Version;
        public byte Channel;
        public byte Level;
        public byte Opcode;
        public ushort Task;
        public ulong Keyword;

        public override string ToString()
        {
            return string.Format("[EventDescriptor: Id={0}. Version={1}. Channel={2}. Level={3}. Opcode={4}. Task={5}. Keyword={6}]", this.Id, this.Version, this.Channel, this.Level, this.Opcode, this.Task, this.Keyword);
        }
    }
}
