using System;
using System.Runtime.InteropServices;

namespace CYROTO.Services.EventTraceWindows
{
    /// <summary>
    /// What OpenTrace is given to consume a session. CurrentEvent and LogfileHeader are not read
    /// here: they only hold the places of the native structures.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct EventTraceLogFile
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string LogFileName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string LoggerName;

        public long CurrentTime;

        public uint BuffersRead;

        /// <summary>
        /// Shares its place with the process trace mode, which takes ProcessTraceMode values.
        /// </summary>
        public uint LogFileMode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 88)]
        public byte[] CurrentEvent;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 280)]
        public byte[] LogfileHeader;

        public IntPtr BufferCallback;

        public uint BufferSize;

        public uint Filled;

        public uint EventsLost;

        /// <summary>
        /// Marshalled as a function pointer; the delegate must stay referenced while the trace is
        /// processed.
        /// </summary>
        public EventRecordCallback EventRecordCallback;

        public uint IsKernelTrace;

        public IntPtr Context;

        public override string ToString()
        {
            return string.Format("[EventTraceLogFile: LogFileName={0}. LoggerName={1}. CurrentTime={2}. BuffersRead={3}. LogFileMode={4}. BufferCallback={5}. BufferSize={6}. Filled={7}. EventsLost={8}. EventRecordCallback={9}. IsKernelTrace={10}. Context={11}]", this.LogFileName, this.LoggerName, this.CurrentTime, this.BuffersRead, this.LogFileMode, this.BufferCallback, this.BufferSize, this.Filled, this.EventsLost,
                this.EventRecordCallback, this.IsKernelTrace, this.Context);
        }
    }
}
