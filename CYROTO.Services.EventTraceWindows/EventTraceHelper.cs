/*
 * Runs a real-time ETW session with the kernel network provider enabled, turns each decoded event
 * into a NetworkInformation, and raises EventTraceEventReceivedAndLoaded for processes not on its
 * ignore lists. Start blocks its caller: it scans running processes on a pool thread, creates the
 * session (stopping a same-named one and retrying), enables the provider, opens the trace and
 * gives ProcessTrace to another pool thread. It then waits on m_waitForStop until Stop sets it,
 * and tears the session down. EventTraceCallback runs on the ProcessTrace thread and shares the
 * ignore lists and process dictionaries with the scan, gated by m_waitForUpdateProcess. Diagnostic
 * text goes out through EventTraceMessageReceived.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
namespace CYROTO.Services.EventTraceWindows
{
    /// <summary>
    /// Carries the NetworkInformation parsed from one event to EventTraceEventReceivedAndLoaded
    /// subscribers; the parameterless constructor leaves it null.
    /// </summary>
    public class NetworkConnectionUpdatedEventArgs : EventArgs
    {
        public NetworkInformation NetworkConnectionInformation { get; set; }

        public NetworkConnectionUpdatedEventArgs() : this(null)
        { }

        public NetworkConnectionUpdatedEventArgs(NetworkInformation networkConnectionInformation)
        {
            NetworkConnectionInformation = networkConnectionInformation;
        }
    }

    public class EventTraceHelper : IDisposable
    {
        /// <summary>
        /// Names and ids whose events the callback drops. The scan compares names
        /// case-insensitively, but the callback uses the default exact comparison.
        /// </summary>
        private List<string> m_ignoreProcessesName;        
        /// <summary>
        /// Holds id 0 from the constructor, plus every id the scan finds under an ignored name.
        /// </summary>
        private List<uint> m_ignoreProcessesId;
        /// <summary>
        /// Manual-reset stop signal: Start blocks on it, Stop sets it, and the callback polls it
        /// with a zero timeout to abandon work once stopping has begun.
        /// </summary>
        private EventWaitHandle m_waitForStop;
        /// <summary>
        /// Gate for the background process scan: UpdateProcessesList resets it while scanning and
        /// sets it when done, so Dispose and the callback wait instead of racing the scan.
        /// </summary>
        private EventWaitHandle m_waitForUpdateProcess;
        /// <summary>
        /// The callback that OpenTrace is given, kept referenced while the trace is processed.
        /// </summary>
        private EventRecordCallback m_eventRecordCallback;
        private Object m_lockObject;
        private bool m_isRunning;
        /// <summary>
        /// Process id to Process cache, filled by the scan and on demand by the callback and
        /// GetProcessName; Dispose disposes each cached Process.
        /// </summary>
        private Dictionary<uint, Process> m_processesById;
        /// <summary>
        /// Process name to id, recorded only by the scan. When a second process has the same name,
        /// Add throws and the scan's catch swallows it; the id entry for that process was already
        /// added.
        /// </summary>
        private Dictionary<string, uint> m_processIdByName;
        /// <summary>
        /// Collects every accepted NetworkInformation through AddNetworkConnection, and is disposed
        /// with this helper.
        /// </summary>
        private ProcessConnectionList m_processConnections;

        public event EventTraceEventReceivedAndLoadedDel EventTraceEventReceivedAndLoaded;
        public event EventTraceMessageReceivedDel EventTraceMessageReceived;

        #region Property

        public bool IsRunning
        {
            get { return m_isRunning; }
        }

        public Dictionary<uint, Process> ProcessesById
        {
            get { return m_processesById; }
        }

        public Dictionary<string, uint> ProcessIdByName
        {
            get { return m_processIdByName; }
        }

        public ProcessConnectionList ProcessConnections
        {
            get { return m_processConnections; }
        }
        #endregion

        #region Constructor and Deconstructor
        public EventTraceHelper()
        {
            m_ignoreProcessesName = new List<string>();           
            m_ignoreProcessesId = new List<uint>();
            m_processesById = new Dictionary<uint, Process>();
            m_lockObject = new object();
            m_waitForStop = new EventWaitHandle(false, EventResetMode.ManualReset);
            // Starts signalled so that Dispose and the callback do not block when no scan is
            // running.
            m_waitForUpdateProcess = new EventWaitHandle(true, EventResetMode.ManualReset);
            m_processConnections = new ProcessConnectionList(true);         

            // Both the bare and the .exe form of each name are listed, so either form of
            // ProcessName matches.
            string[] ignoreProcessNames = new string[] {"gzserv", "gzserv.exe", "system", "settingsynchost", "settingsynchost.exe",
                "explorer", "explorer.exe", "livecomm", "livecomm.exe", "update", "update.exe",
                "netsession_win", "netsession_win.exe", "GWXUX", "GWXUX.exe", "updatechecker", "updatechecker.exe",
                "liveupdate", "liveupdate.exe", "dropboxupdate", "dropboxupdate.exe", "overwolfupdate", "overwolfupdate.exe",
                "apsdaemon", "apsdaemon.exe", "mdnsresponder", "mdnsresponder.exe", "icloudservices.exe", "icloudservices",
                "System Idle Process", "svchost", "svchost.exe ",//Add a space for ignore case logic
                "w3wp.exe", "wininit.exe", "winlogon.exe", "spoolsv.exe", "searchindexer.exe", "services.exe",
                "svchost ", "w3wp", "wininit", "winlogon", "spoolsv", "searchindexer", "services", "skype", "skype.exe",
                "dropbox", "dropbox.exe", "googledrivesync", "googledrivesync.exe", "yahoomessenger", "yahoomessenger.exe",
                "outlook", "outlook.exe"};

            this.m_ignoreProcessesName.AddRange(ignoreProcessNames);
            // Id 0 is ignored from the start, independent of the name scan.
            this.m_ignoreProcessesId.Add(0);

            m_processIdByName = new Dictionary<string, uint>();
        }

        /// <summary>
        /// Waits for a running scan to finish, then releases the lists, each cached Process, the
        /// connection list and both wait handles, nulling the fields; later use of this instance
        /// hits null references.
        /// </summary>
        public void Dispose()
        {
            // The background scan of Start uses the fields nulled here.
            m_waitForUpdateProcess.WaitOne();
            m_ignoreProcessesName.Clear();
            m_ignoreProcessesName = null;
            m_ignoreProcessesId.Clear();
            m_ignoreProcessesId = null;

            foreach (var process in m_processesById)
            {
                process.Value.Dispose();
            }
            m_processesById.Clear();
            m_processesById = null;

            m_processIdByName.Clear();
            m_processIdByName = null;

            m_processConnections.Dispose();

            m_waitForStop.Close();
            m_waitForStop = null;
            m_waitForUpdateProcess.Close();
            m_waitForUpdateProcess = null;
            m_lockObject = null;
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Start tracing
        /// </summary>
        public Boolean Start()
        {
            // Becomes true only after a session was started, enabled and opened and a stop signal
            // was then received.
            var result = false;
            try
            {
                // Clears a stop signal left from a previous run so the retry loop and the final
                // wait block again.
                m_waitForStop.Reset();

                UInt64 traceHandle = 0;

                try
                {
                    SendMessage("Start. Initialize process list.");
                    // Cache process information
                    UpdateProcessesList();

                    SendMessage("Start. Initialize event trace.");
                    // Event trace window
                    EventTraceProperties KernelProperties = new EventTraceProperties();
                    // The buffer size counts the UTF-16 logger name and its terminator after the structure.
                    var LoggerNameSize = (ETWNativeMethods.BELNEVO_LOGGER_NAME.Length + 1) * sizeof(char);
                    // Example: the session name has 21 characters, so LoggerNameSize is (21 + 1) *
                    // 2 = 44 bytes, added to the structure size.
                    var BufferSize = Marshal.SizeOf(KernelProperties) + LoggerNameSize;

                    SendMessage("Start. Prepare buffer size:{0}. Logger name length:{1}.", BufferSize, LoggerNameSize);

                    uint status = 0;

                    bool isSessionInitialized = false;
                    // Each pass calls StartTrace. On success the local handle is signalled, so
                    // WaitAny returns at once and the loop ends. On ERROR_ALREADY_EXISTS the old
                    // session is stopped and the loop retries after 100 ms. A Stop call also ends
                    // the loop through m_waitForStop.
                    using (var waitSessionInitialized = new EventWaitHandle(false, EventResetMode.ManualReset))
                    {
                        WaitHandle[] handles = { waitSessionInitialized, m_waitForStop };
                        do
                        {
                            SendMessage("Start. In initialize trace loop.");
                            // The fields are set again on every pass because StartTrace and
                            // ControlTrace take the structure by ref and may write into it.
                            KernelProperties.WNode.BufferSize = (uint)BufferSize;
                            KernelProperties.WNode.Guid = KernelLoggerConstants.GUID_SESSION;
                            KernelProperties.WNode.ClientContext = 2;

                            KernelProperties.WNode.Flags = WNodeFlags.TracedGuid;
                            KernelProperties.LogFileMode = EventTraceFileMode.RealTime;
                            KernelProperties.LogFileNameOffset = 0;
                            // The logger name goes straight after the structure, matching the 44
                            // bytes counted into BufferSize.
                            KernelProperties.LoggerNameOffset = (uint)Marshal.SizeOf(KernelProperties);
                            KernelProperties.MaximumFileSize = 1;
                            
                            SendMessage("Start. TraceHandle before invoke:{0}.\r\n{1}", traceHandle, KernelProperties);

                            status = ETWNativeMethods.StartTrace(out traceHandle, ETWNativeMethods.BELNEVO_LOGGER_NAME, ref KernelProperties);

                            SendMessage("Start. TraceHandle after invoke: {0}. Status:{1}.", traceHandle, status);

                            if (status != ETWNativeMethods.ERROR_SUCCESS)
                            {
                                if (status == ETWNativeMethods.ERROR_ALREADY_EXISTS)
                                {
                                    SendMessage("Start. StartTrace. ERROR_ALREADY_EXISTS. Invoke ControlTrace to clean up.");

                                    // Just in case, clean up any existing sessions
                                    status = ETWNativeMethods.ControlTrace(0, ETWNativeMethods.BELNEVO_LOGGER_NAME, ref KernelProperties, ETWNativeMethods.EVENT_TRACE_CONTROL_STOP);

                                    SendMessage("Start. StartTrace. ERROR_ALREADY_EXISTS. Invoke ControlTrace to clean up. Result:{0}.", status);
                                }
                                else
                                {
                                    SendMessage("Start. StartTrace Error:{0}. Exit.", status);

                                    // Any other StartTrace error ends Start with false, without
                                    // retrying.
                                    return false;
                                }
                            }
                            else
                            {
                                SendMessage("Start. StartTrace success.");

                                waitSessionInitialized.Set();
                                isSessionInitialized = true;
                            }
                        } while (WaitHandle.WaitAny(handles, 100) == WaitHandle.WaitTimeout);
                    }

                    // Reached without a session only when Stop was signalled during the retry
                    // loop.
                    if (!isSessionInitialized)
                        return false;

                    isSessionInitialized = false;

                    bool isTraceEnabled = false;
                    try
                    {
                        // Enable provider
                        status = ETWNativeMethods.EnableTraceEx2(traceHandle, ref KernelLoggerConstants.GUID_PROVIDER_ID_KERNEL_NETWORK, ETWNativeMethods.EVENT_CONTROL_CODE_ENABLE_PROVIDER, ETWNativeMethods.TRACE_LEVEL_INFORMATION, 0xFFFFFFFF, 0, 0, IntPtr.Zero);

                        SendMessage("Start. EnableTraceEx2. Status:{0}.", status);

                        if (status != ETWNativeMethods.ERROR_SUCCESS)
                        {
                            // Stopping the session here keeps a failed Start from leaving it
                            // running.
                            ETWNativeMethods.ControlTrace(traceHandle, ETWNativeMethods.BELNEVO_LOGGER_NAME, ref KernelProperties, ETWNativeMethods.EVENT_TRACE_CONTROL_STOP);
                            return false;
                        }

                        isTraceEnabled = true;

                        var logFile = new EventTraceLogFile();
                        logFile.LoggerName = ETWNativeMethods.BELNEVO_LOGGER_NAME;
                        // EventRecord mode makes OpenTrace pass EVENT_RECORD pointers to the
                        // callback, which EventTraceCallback marshals into EventRecord.
                        logFile.LogFileMode = (uint)ProcessTraceMode.RealTime | (uint)ProcessTraceMode.EventRecord;
                        logFile.EventRecordCallback = m_eventRecordCallback = EventTraceCallback;

                        var handle = ETWNativeMethods.OpenTrace(ref logFile);

                        SendMessage("Start. OpenTrace. Trace handle:{0}.\r\n{1}", handle, logFile);

                        if (handle == ETWNativeMethods.INVALID_TRACE_HANDLE)
                        {
                            SendMessage("Start. OpenTrace error:{0}.", handle);
                            ETWNativeMethods.ControlTrace(traceHandle, ETWNativeMethods.BELNEVO_LOGGER_NAME, ref KernelProperties, ETWNativeMethods.EVENT_TRACE_CONTROL_STOP);
                            return false;
                        }

                        // ProcessTrace blocks until the trace ends, so it runs on a pool thread
                        // while this thread waits for Stop.
                        ThreadPool.QueueUserWorkItem((o) =>
                        {
                            try
                            {
                                SendMessage("Start. ProcessTrace. Begin");

                                var ret = ETWNativeMethods.ProcessTrace(new ulong[] { handle }, 1, IntPtr.Zero, IntPtr.Zero);

                                SendMessage("Start. ProcessTrace. End. Return value:{0}.", ret);
                            }
                            catch (Exception exp)
                            {
                                SendMessage("Start. Internal thread ProcessTrace exception:{0}.", exp);
                            }
                        });

                        SendMessage("Start. Internal thread started. Now waiting for closing signal.");

                        // Set only once events can flow; Stop clears it again.
                        m_isRunning = true;

                        // Start blocks here until Stop sets the event; everything after this is
                        // teardown.
                        m_waitForStop.WaitOne();
                        result = true;

                        if (isTraceEnabled)
                        {
                            // Disable provider
                            status = ETWNativeMethods.EnableTraceEx2(traceHandle, ref KernelLoggerConstants.GUID_PROVIDER_ID_KERNEL_NETWORK, ETWNativeMethods.EVENT_CONTROL_CODE_DISABLE_PROVIDER, ETWNativeMethods.TRACE_LEVEL_INFORMATION, 0, 0, 0, IntPtr.Zero);

                            try
                            {
                                SendMessage("Start. Closing trace handle:{0}.", traceHandle);

                                ETWNativeMethods.CloseTrace(traceHandle);
                                ETWNativeMethods.StopTrace(traceHandle, ETWNativeMethods.BELNEVO_LOGGER_NAME, ref KernelProperties);
                            }
                            catch { }

                            ETWNativeMethods.ControlTrace(traceHandle, ETWNativeMethods.BELNEVO_LOGGER_NAME, ref KernelProperties, ETWNativeMethods.EVENT_TRACE_CONTROL_STOP);
                        }

                        // Closing the handle from OpenTrace lets ProcessTrace on the pool thread
                        // return.
                        try
                        {
                            SendMessage("Start. Closing trace handle:{0}.", handle);

                            ETWNativeMethods.CloseTrace(handle);
                        }
                        catch { }
                    }
                    catch (Exception exp)
                    {
                        SendMessage("Start. exception in start tracing:{0}.", exp);
                        // A failure after the session was created stops it before Start returns
                        // with result still false.
                        ETWNativeMethods.ControlTrace(traceHandle, ETWNativeMethods.BELNEVO_LOGGER_NAME, ref KernelProperties, ETWNativeMethods.EVENT_TRACE_CONTROL_STOP);
                    }
                }
                catch (Exception ex)
                {
                    // Only the stack trace is sent, not the exception message.
                    SendMessage("Start exception:{0}", ex.StackTrace);
                }
                finally
                {
                    SendMessage("Start. End.");
                }
            }
            catch (Exception ex)
            {
                this.SendMessage(ex);
            }

            return result;
        }

        /// <summary>
        /// Stop tracing
        /// </summary>
        public void Stop()
        {
            try
            {
                m_waitForStop.Set();
                m_isRunning = false;
            }
            catch { }
        }

        #endregion

        #region Private Method
        /// <summary>
        /// The callback method that is invoked for each event that belongs to the trace log.
        /// </summary>
        private void EventTraceCallback(IntPtr pEventRecord)
        {
            if (pEventRecord == IntPtr.Zero)
            {
                return;
            }

            // Events arriving after Stop are dropped before any decoding; the same zero-timeout
            // check recurs between the steps below.
            if (m_waitForStop.WaitOne(0))
            {
                return;
            }

            var eventRecord = new EventRecord();
            try
            {
                eventRecord = (EventRecord)Marshal.PtrToStructure(pEventRecord, typeof(EventRecord));
            }
            catch (Exception exp)
            {
                SendMessage("EventTraceCallBack. Marshal to EventRecord Error:{0}.", exp);
                return;
            }

            // Records from the GUID_EVENT_TRACE_ID provider with opcode EVENT_TRACE_TYPE_INFO are
            // skipped.
            if (eventRecord.EventHeader.ProviderId.Equals(KernelLoggerConstants.GUID_EVENT_TRACE_ID) && eventRecord.EventHeader.EventDescriptor.Opcode == ETWNativeMethods.EVENT_TRACE_TYPE_INFO)
                return;

            int lastError = 0, bufferSize = 0;
            uint eventId = 0;
            IntPtr pTEI = IntPtr.Zero;

            try
            {
                // obtain decoded data
                TraceEventInfo info = new TraceEventInfo();
                // The first call uses a buffer the size of the managed structure; a larger event
                // returns ERROR_INSUFFICIENT_BUFFER with the needed size in bufferSize, and the
                // second call uses that size.
                bufferSize = Marshal.SizeOf(info);
                pTEI = Marshal.AllocHGlobal(bufferSize);

                // decode data
                lastError = ETWNativeMethods.TdhGetEventInformation(pEventRecord, 0, IntPtr.Zero, pTEI, ref bufferSize);
                if (m_waitForStop.WaitOne(0))
                {
                    return;
                }

                if (lastError == ETWNativeMethods.ERROR_INSUFFICIENT_BUFFER)
                {
                    ETWNativeMethods.FreeHGlobal(pTEI);
                    pTEI = Marshal.AllocHGlobal(bufferSize);
                    lastError = ETWNativeMethods.TdhGetEventInformation(pEventRecord, 0, IntPtr.Zero, pTEI, ref bufferSize);
                }

                if (lastError != ETWNativeMethods.ERROR_SUCCESS)
                {
                    SendMessage("EventTraceCallBack. TdhGetEventInformation Error:{0}.", lastError);
                    return;
                }

                if (m_waitForStop.WaitOne(0))
                {
                    return;
                }

                // Only the fixed part of the buffer maps onto TraceEventInfo.
                info = (TraceEventInfo)Marshal.PtrToStructure(pTEI, typeof(TraceEventInfo));

                // only the XML file decoding source is supported
                if (info.DecodingSource == DecodingSource.DecodingSourceXMLFile)
                {
                    eventId = info.EventDescriptor.Id;
                }
                else
                {
                    SendMessage("EventTraceCallBack unsupport decoding source:{0}.", info.EventDescriptor.Id);
                    return;
                }

                // Events flagged as string-only are logged and dropped.
                if ((eventRecord.EventHeader.Flags & ETWNativeMethods.EVENT_HEADER_FLAG_STRING_ONLY) == ETWNativeMethods.EVENT_HEADER_FLAG_STRING_ONLY)
                {
                    SendMessage("EventTraceCallBack invalid flag:{0}", eventRecord.EventHeader.Flags);
                    return;
                }

                var networkInformation = new NetworkInformation();
                // A false result from LoadDataFromEventRecord drops the event without a message.
                if (networkInformation.LoadDataFromEventRecord(pEventRecord, eventId))
                {
                    if (m_waitForStop.WaitOne(0))
                    {
                        return;
                    }

                    // The background scan adds to the same lists and dictionaries: wait until it is done.
                    m_waitForUpdateProcess.WaitOne();

                    if (!m_ignoreProcessesId.Contains(networkInformation.ProcessId))
                    {
                        // Resolved through the cache, or by a live lookup that adds to the cache.
                        networkInformation.ProcessName = GetProcessName(networkInformation.ProcessId);

                        if (!m_ignoreProcessesName.Contains(networkInformation.ProcessName))
                        {
                            if (!m_processesById.ContainsKey(networkInformation.ProcessId))
                            {
                                // The add happens without m_lockObject, after the background scan.
                                m_processesById.Add(networkInformation.ProcessId, Process.GetProcessById((int)networkInformation.ProcessId));
                            }

                            // Build ProcessConnectionList out according to network information.
                            m_processConnections.AddNetworkConnection(networkInformation);

                            if (m_waitForStop.WaitOne(0))
                            {
                                return;
                            }

                            // Publish the received and parsed event of interest by firing the EventTraceEventReceivedAndLoaded event.
                            InvokeEventTraceEventReceivedAndLoaded(new NetworkConnectionUpdatedEventArgs(networkInformation));
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                SendMessage(exp);
            }
            finally
            {
                // Frees whichever buffer pTEI holds last, including on every early return.
                ETWNativeMethods.FreeHGlobal(pTEI);
            }
        }

        /// <summary>
        /// Subscriber exceptions are swallowed, so they never reach Start or the ProcessTrace
        /// thread.
        /// </summary>
        private void InvokeEventTraceMessageReceived(MessageReceivedEventArgs eventArgs)
        {
            try
            {
                if (this.EventTraceMessageReceived != null)
                {
                    this.EventTraceMessageReceived(eventArgs);
                }
            }
            catch (Exception)
            {
            }
        }

        private void InvokeEventTraceEventReceivedAndLoaded(NetworkConnectionUpdatedEventArgs eventArgs)
        {
            try
            {
                if (this.EventTraceEventReceivedAndLoaded != null)
                {
                    this.EventTraceEventReceivedAndLoaded(eventArgs);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Publish a message to subscribers by firing the EventTraceMessageReceived event.
        /// </summary>
        private void SendMessage(string message)
        {
            this.InvokeEventTraceMessageReceived(new MessageReceivedEventArgs(message));
        }

        /// <summary>
        /// Used with exceptions, so the message is the exception's ToString text.
        /// </summary>
        private void SendMessage(object obj)
        {
            this.SendMessage(obj.ToString());
        }

        private void SendMessage(string format, params object[] args)
        {
            this.SendMessage(string.Format(format, args));
        }

        /// <summary>
        /// Resets the scan gate, then on a pool thread records each running process. Ignored names,
        /// compared case-insensitively, add their id to m_ignoreProcessesId; other processes go
        /// into both dictionaries. Per-process exceptions, such as a duplicate key or a process
        /// that has exited, are swallowed, and the gate is set when the loop ends.
        /// </summary>
        private void UpdateProcessesList()
        {
            m_waitForUpdateProcess.Reset();
            ThreadPool.QueueUserWorkItem((o) =>
            {
                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        var processId = (uint)process.Id;

                        if (m_ignoreProcessesName.Contains(process.ProcessName, StringComparer.InvariantCultureIgnoreCase))
                        {
                            m_ignoreProcessesId.Add(processId);
                            continue;
                        }

                        m_processesById.Add(processId, process);
                        m_processIdByName.Add(process.ProcessName, processId);
                    }
                    catch
                    {
                    }
                }
                m_waitForUpdateProcess.Set();
            });
        }

        /// <summary>
        /// Returns the cached name, or looks the process up and caches it. For an id that is not
        /// running, Process.GetProcessById throws ArgumentException, which reaches the callback's
        /// catch and drops the event.
        /// </summary>
        private string GetProcessName(uint pid)
        {
            if (m_processesById.ContainsKey(pid))
            {
                return m_processesById[pid].ProcessName;
            }

            var proc = Process.GetProcessById((int)pid);

            if (proc != null)
            {
                this.m_processesById.Add(pid, proc);
                return proc.ProcessName;
            }
            
            return "NA";
        }
        #endregion
    }
}
