/*
 * Fixed part of the buffer that describes a trace session, laid out sequentially to match the
 * native structure. Name strings are not fields: they sit in the same buffer after this structure
 * and are found through the two offsets at the end. ToString prints every field for diagnostics.
 */
using System;
using System.Runtime.InteropServices;

namespace CYROTO.Services.EventTraceWindows
{
    /// <summary>
    /// Properties of a trace session. The name offsets are byte offsets from the start of this
    /// structure; zero means no such name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EventTraceProperties
    {
        /// <summary>
        /// Must stay first, because its BufferSize covers this structure plus the name strings that
        /// follow it.
        /// </summary>
        public WNodeHeader WNode;
        public uint BufferSize;
        public uint MinimumBuffers;
        public uint MaximumBuffers;
        public uint MaximumFileSize;
        public EventTraceFileMode LogFileMode;
        public uint FlushTimer;
        public uint EnableFlags;
        public int AgeLimit;
        public uint NumberOfBuffers;
        public uint FreeBuffers;
        public uint EventsLost;
        public uint BuffersWritten;
        public uint LogBuffersLost;
        public uint RealTimeBuffersLost;
        /// <summary>
        /// IntPtr is pointer-sized, so the size of this structure, and any name offset computed
        /// from it, differs between 32-bit and 64-bit processes.
        /// </summary>
        public IntPtr LoggerThreadId;
        /// <summary>
        /// A name placed right after this structure has an offset equal to the structure's size;
        /// the logger name then follows the log file name, if there is one.
        /// </summary>
        public uint LogFileNameOffset;
        public uint LoggerNameOffset;

        public override string ToString()
        {
            return string.Format("[EventTraceProperties: WNode={0}. BufferSize={1}. MinimumBuffers={2}. MaximumBuffers={3}. MaximumFileSize={4}. LogFileMode={5}. FlushTimer={6}. EnableFlags={7}. AgeLimit={8}. NumberOfBuffers={9}. FreeBuffers={10}. EventsLost={11}. BuffersWritten={12}. LogBuffersLost={13}. RealTimeBuffersLost={14}. LoggerThreadId={15}. LogFileNameOffset={16}. LoggerNameOffset={17}]", this.WNode, this.BufferSize, this.MinimumBuffers, this.MaximumBuffers, this.MaximumFileSize, this.LogFileMode, this.FlushTimer, this.EnableFlags, this.AgeLimit,
                this.NumberOfBuffers, this.FreeBuffers, this.EventsLost, this.BuffersWritten, this.LogBuffersLost, this.RealTimeBuffersLost, this.LoggerThreadId, this.LogFileNameOffset, this.LoggerNameOffset);
        }
    }
}
