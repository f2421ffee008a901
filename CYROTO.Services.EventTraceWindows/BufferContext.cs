/*
 * Packs four bytes in which ProcessorIndex overlays ProcessorNumber and Alignment, while LoggerId
 * sits alone at offsets 2 and 3.
 */
using System.Runtime.InteropServices;

namespace CYROTO.Services.EventTraceWindows
{
    [StructLayout(LayoutKind.Explicit)]
    public struct BufferContext
    {
        [FieldOffset(0)]
        public byte ProcessorNumber;

        [FieldOffset(1)]
        public byte Alignment;

        /// <summary>
        /// On little-endian hardware ProcessorNumber is the low byte, so ProcessorNumber 3 with
        /// Alignment 1 reads here as 0x0103, which is 259.
        /// </summary>
        [FieldOffset(0)]
        public ushort ProcessorIndex;

        [FieldOffset(2)]
        public ushort LoggerId;

        public override string ToString()
        {
            return string.Format("[BufferContext: ProcessorNumber={0}. Alignment={1}. ProcessorIndex={2}. LoggerId={3}]", ProcessorNumber, Alignment, ProcessorIndex, LoggerId);
        }
    }
}
