/*
 * Declares the advapi32, tdh and kernel32 entry points that start, enable, open, process and stop
 * an Event Tracing for Windows real-time session, plus the Win32 status codes and control values
 * their results are compared with. EventTraceHelper calls the session functions in order:
 * StartTrace, EnableTraceEx2, OpenTrace, ProcessTrace, then the disable and stop calls. Its
 * callback decodes each record with TdhGetEventInformation. GetPropertyValue wraps TdhGetProperty
 * so a caller can read one named event property into its own buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace CYROTO.Services.EventTraceWindows
{
    public static class ETWNativeMethods
    {
        /// <summary>
        /// Session name passed to StartTrace, OpenTrace and ControlTrace; the caller also sizes the
        /// properties buffer from its length, because the name is stored after the structure.
        /// </summary>
        public const string BELNEVO_LOGGER_NAME = "BelneVo Trace Session";

        public const string KERNEL_LOGGER_NAME = "NT Kernel Logger";

        /// <summary>
        /// Win32 status returned by StartTrace when a session with the same name is already
        /// running; the caller then stops that session and retries.
        /// </summary>
        public const int ERROR_ALREADY_EXISTS = 183;

        public const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Returned by TdhGetEventInformation when the buffer is too small, after it has written
        /// the required size into bufferSize so the caller can allocate again.
        /// </summary>
        public const int ERROR_INSUFFICIENT_BUFFER = 122;

        public const int EVENT_TRACE_PROPERTIES_STRING_SIZE = 1024;

        public const int EVENT_HEADER_FLAG_STRING_ONLY = 4;

        public const int EVENT_TRACE_CONTROL_STOP = 1;

        public const int EVENT_CONTROL_CODE_DISABLE_PROVIDER = 0;

        public const int EVENT_CONTROL_CODE_ENABLE_PROVIDER = 1;

        public const int TRACE_LEVEL_INFORMATION = 4;

        /// <summary>
        /// Compared with the value OpenTrace returns to detect that the trace could not be opened.
        /// </summary>
        public const long INVALID_TRACE_HANDLE = 4294967295L;

        public const byte EVENT_TRACE_TYPE_INFO = 0;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint CloseTrace([In] ulong traceHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern int StopTrace(UInt64 traceHandle, [In][MarshalAs(UnmanagedType.LPWStr)] string instanceName, [In] ref EventTraceProperties properties);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern uint EnableTraceEx2([In] ulong traceHandle, [In] ref NativeGuid providerGuid, [In] uint controlCode, [In] byte level, long matchAnyKeyword, long matchAllKeyword, uint timeout, IntPtr pEnableParameters);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern ulong OpenTrace([In] ref EventTraceLogFile eventTraceLogfile);

        /// <summary>
        /// Blocks the calling thread and delivers events to the callback given to OpenTrace until
        /// the trace ends or its handle is closed.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern uint ProcessTrace(ulong[] handleArray, uint HandleCount, IntPtr StartTime, IntPtr EndTime);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern uint StartTrace(out ulong traceHandle, [In] string sessionName, [In] ref EventTraceProperties properties);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern uint ControlTrace(ulong traceHandle, [In] string sessionName, [In] ref EventTraceProperties properties, int controlCode);

        [DllImport("tdh.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern int TdhGetEventInformation(IntPtr pEventRecord, uint tdhContextCount, IntPtr pTdhContext, [Out] IntPtr pTraceEventInfo, ref int bufferSize);

        [DllImport("tdh.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern int TdhGetProperty(IntPtr pEventRecord, int tdhContextCount, IntPtr pTdhContext, int propertyDataCount, IntPtr pPropertyDataDescriptor, int bufferSize, [In][Out] IntPtr buffer);

        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetLastError();

        /// <summary>
        /// Releases memory from Marshal.AllocHGlobal and ignores IntPtr.Zero, so a finally block
        /// can call it whether or not allocation happened; any exception is swallowed.
        /// </summary>
        public static void FreeHGlobal(IntPtr pointerToFree)
        {
            try
            {
                if (pointerToFree != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pointerToFree);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads element 0 of the property called name from the event at pEvent into propertyData,
        /// which must hold size bytes, and returns the TDH status unchanged. The descriptor is
        /// copied into unmanaged memory because TdhGetProperty takes a pointer to it.
        /// </summary>
        public static int GetPropertyValue(IntPtr pEvent, IntPtr propertyData, int size, string name)
        {
            var descriptor = new PropertyDataDescriptor
            {
                PropertyName = name,
                ArrayIndex = 0
            };

            var pDescriptor = IntPtr.Zero;

            try
            {
                pDescriptor = Marshal.AllocHGlobal(Marshal.SizeOf(descriptor));
                Marshal.StructureToPtr(descriptor, pDescriptor, false);

                return ETWNativeMethods.TdhGetProperty(pEvent, 0, IntPtr.Zero, 1, pDescriptor, size, propertyData);
            }
            finally
            {
                // DestroyStructure releases the marshalled PropertyName string inside the block
                // before FreeHGlobal releases the block itself.
                Marshal.DestroyStructure(pDescriptor, typeof(PropertyDataDescriptor));
                ETWNativeMethods.FreeHGlobal(pDescriptor);
            }
        }
    }
}
