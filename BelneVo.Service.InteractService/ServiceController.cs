using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

using CYROTO.Services.EventTraceWindows;

using BelneVo.Service.PacketBase;
using BelneVo.Service.Client.Packet;

namespace BelneVo.Service.InteractService
{
    /// <summary>
    /// Owns every pipe and thread it creates: the constructor only prepares them, StartService
    /// launches the listening thread, and Dispose releases what StopService leaves behind.
    /// </summary>
    public class ServiceController : IDisposable
    {
        /// <summary>
        /// Upper bound on simultaneous service pipe instances: passed as the instance limit to each
        /// NamedPipeServerStream and compared with m_serverConnectedCount in RecycleOldPipe, which
        /// frees the least recently active instance before a new one would go past it.
        /// </summary>
        private const int MAXIMUM_SERVICE_SERVED = 254;
        /// <summary>
        /// Number of tracked server instances plus the one about to be created: RecycleOldPipe
        /// increments it before each new instance, DisconnectAServerStream decrements it only when
        /// an entry really leaves m_allServerPipes, and StartService resets it to 0. Changes go
        /// through Interlocked because pool-thread callbacks decrement it while the listening
        /// thread increments it.
        /// </summary>
        private int m_serverConnectedCount;
        /// <summary>
        /// True while the listening loop may run; StartService sets it before starting the thread,
        /// and StopService and the thread's own finally block clear it, so a later StartService can
        /// launch a new thread.
        /// </summary>
        bool m_isServerRunning;
        private string m_servicePipeName = string.Empty;
        /// <summary>
        /// Built once in the constructor and applied to new instances only when the platform is
        /// Win32NT.
        /// </summary>
        PipeSecurity m_servicePipeSecurity = null;
        /// <summary>
        /// Each live server instance mapped to its last activity time (creation, connection, each
        /// read and each write), guarded by m_serverPipeListLockObj; RecycleOldPipe picks the entry
        /// with the smallest time.
        /// </summary>
        private Dictionary<NamedPipeServerStream, DateTime> m_allServerPipes;
        private object m_serverPipeListLockObj;
        private Thread m_mainServerThread = null;
        private Thread m_eventTraceThread = null;
        /// <summary>
        /// Set by StopService to end the listening loop and reset by StartService; it is the first
        /// handle in the loop's WaitAny and is also polled for 100 ms by the loop condition.
        /// </summary>
        ManualResetEvent m_mainStoppingEvent = null;
        /// <summary>
        /// Reset before each wait for a client and set by the accept callback, on success or
        /// failure, or by StopService; setting it releases the listening thread's WaitAny so it can
        /// create the next instance.
        /// </summary>
        ManualResetEvent m_acceptingNewConnection = null;
        /// <summary>
        /// Kept so StopEventTraceHelper and Dispose can unsubscribe the same handler that
        /// StartEventTraceHelper added.
        /// </summary>
        private EventTraceMessageReceivedDel m_eventTraceMessageReceivedDel;
        private EventTraceEventReceivedAndLoadedDel m_eventTraceEventReceivedAndLoadedDel;
        /// <summary>
        /// Outgoing connection to the local pipe named m_belnevoClientPipeName, created lazily and
        /// reused by InitializeClient under m_queuePipeLockObj.
        /// </summary>
        private NamedPipeClientStream m_clientPipe = null;
        private object m_queuePipeLockObj;
        private string m_belnevoClientPipeName;
        /// <summary>
        /// Set by connect and monitor requests, cleared by disconnect requests.
        /// </summary>
        private bool m_isBelneVoConnected;

        private Dictionary<String, NamedPipeClientStream> m_applicationPipesByName;

        /// <summary>
        /// Created by StartEventTraceHelper and set back to null by StopEventTraceHelper, so it is
        /// null whenever no monitoring is active.
        /// </summary>
        EventTraceHelper m_eventTraceHelper;
        private object m_processNamesListLockObj;
        /// <summary>
        /// Names matched against trace events; filled by a monitor request with .exe-stripped
        /// variants added, emptied by a stop request, guarded by m_processNamesListLockObj.
        /// </summary>
        private List<String> m_processNameToMonitor;
        /// <summary>
        /// Connections of the most recently reported matching process, replaced as a whole on each
        /// matching trace event and copied out for all-data requests; guarded by
        /// m_networkInformationLockObj.
        /// </summary>
        private List<BelneVoTargetData> m_processSavedInformation;
        private object m_networkInformationLockObj;


        /// <summary>
        /// Carries every log line; WriteLog raises it on whatever thread is logging, including
        /// pool-thread pipe callbacks and the trace thread, so handlers must cope with concurrent
        /// calls.
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        /// <summary>
        /// Raises MessageReceived with the text when a handler is attached; with no handler the
        /// message is dropped.
        /// </summary>
        public void InvokeMessageReceived(string message)
        {
            if (MessageReceived != null)
                MessageReceived(this, new MessageReceivedEventArgs(message));
        }

        #region Construction and destruction
        /// <summary>
        /// Builds the pipe security and the collections and lock objects every other member relies
        /// on, but starts nothing; an exception is only logged, leaving the fields after the
        /// failing step unset. Log calls made here reach no handler, since none can be attached
        /// before construction finishes.
        /// </summary>
        public ServiceController(String serviceServerPipeName)
        {
            try
            {
                m_belnevoClientPipeName = "BelneVoClientPipe";
                m_isBelneVoConnected = false;
                
                this.m_servicePipeName = serviceServerPipeName;
                m_servicePipeSecurity = new PipeSecurity();
                // The world SID grants everyone read and write of pipe data and attributes plus
                // reading permissions, which is enough to open the pipe as a client and exchange
                // packets but not to create instances or change the access list.
                SecurityIdentifier worldSID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                m_servicePipeSecurity.AddAccessRule(new PipeAccessRule(worldSID,
                                                                         PipeAccessRights.ReadData |
                                                                         PipeAccessRights.WriteData |
                                                                         PipeAccessRights.ReadAttributes |
                                                                         PipeAccessRights.WriteAttributes |
                                                                         PipeAccessRights.ReadExtendedAttributes |
                                                                         PipeAccessRights.WriteExtendedAttributes |
                                                                         PipeAccessRights.ReadPermissions,
                                                                    AccessControlType.Allow));
                // Only administrators, LocalSystem among them, create further instances of the service pipe.
                m_servicePipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                                                                    PipeAccessRights.FullControl,
                                                                    AccessControlType.Allow));


                m_applicationPipesByName = new Dictionary<string, NamedPipeClientStream>();
                // This thread is not started here; StartService replaces it with a fresh one,
                // since a Thread object can be started only once.
                m_mainServerThread = new Thread(MainServiceListeningThread);
                m_queuePipeLockObj = new Object();
                m_acceptingNewConnection = new ManualResetEvent(false);
                m_mainStoppingEvent = new ManualResetEvent(false);
                m_processNameToMonitor = new List<string>();
                m_processNamesListLockObj = new Object();
                m_isServerRunning = false;
                m_processSavedInformation = new List<BelneVoTargetData>();
                m_networkInformationLockObj = new Object();

                m_allServerPipes = new Dictionary<NamedPipeServerStream, DateTime>();
                m_serverPipeListLockObj = new Object();
            }
            catch (Exception ex)
            {
                this.WriteLog("ExtensionListenerInit. Exception:\r\n{0}", ex);
            }

            this.WriteLog("ExtensionListenerInit. Exit");
        }

        /// <summary>
        /// Tears down in a fixed order: unhooks the trace handlers, disposes every server instance,
        /// waits for both threads, closes the outgoing pipes, disposes the trace helper and finally
        /// nulls three of the lock objects. It does not set m_mainStoppingEvent, so StopService
        /// should run first; the join below waits on a listening loop that ends only once that
        /// event is set or m_isServerRunning is false.
        /// </summary>
        public void Dispose()
        {
            if (m_eventTraceHelper != null)
            {
                m_eventTraceHelper.EventTraceMessageReceived -= m_eventTraceMessageReceivedDel;
            }
            m_eventTraceMessageReceivedDel = null;

            if (m_eventTraceHelper != null)
            {
                m_eventTraceHelper.EventTraceEventReceivedAndLoaded -= m_eventTraceEventReceivedAndLoadedDel;
            }
            m_eventTraceEventReceivedAndLoadedDel = null;

            // Dispose of the objects.
            m_servicePipeSecurity = null;

            // Pipes are closed before the threads are joined so that a pending wait for connection
            // completes and its callback sets m_acceptingNewConnection, releasing the listening
            // thread from WaitAny.
            lock (m_serverPipeListLockObj)
            {
                foreach (KeyValuePair<NamedPipeServerStream, DateTime> entry in m_allServerPipes)
                {
                    try
                    {
                        if (entry.Key.IsConnected)
                            entry.Key.Disconnect();
                        entry.Key.Close();
                        entry.Key.Dispose();
                    }
                    catch
                    {
                    }
                }

                // Clearing the table directly, without DisconnectAServerStream, leaves
                // m_serverConnectedCount as it is; StartService resets it.
                m_allServerPipes.Clear();
            }


            if (null != m_mainServerThread)
            {
                if (m_mainServerThread.IsAlive)
                    m_mainServerThread.Join();
                m_mainServerThread = null;
            }

            if (null != m_eventTraceThread)
            {
                // Joined without an IsAlive check; Join on a thread that has already finished
                // returns at once.
                m_eventTraceThread.Join();
                m_eventTraceThread = null;
            }

            m_mainStoppingEvent = null; 


            lock (m_queuePipeLockObj)
            {
                try
                {
                    if (m_clientPipe != null)
                    {
                        if (m_clientPipe.IsConnected)
                        {
                            m_clientPipe.Close();
                        }
                        m_clientPipe.Dispose();
                        m_clientPipe = null;
                    }
                }
                catch
                {
                }
            }
            // From here on m_queuePipeLockObj, and further down two more lock objects, are null,
            // and lock on a null reference throws ArgumentNullException, so no pipe callback,
            // trace callback or request handler may run after Dispose.
            m_queuePipeLockObj = null;

            foreach (var entry in m_applicationPipesByName)
            {
                try
                {
                    if (entry.Value != null)
                    {
                        if (entry.Value.IsConnected)
                        {
                            entry.Value.Close();
                        }
                        entry.Value.Dispose();
                    }
                }
                catch
                {
                }
            }
            m_applicationPipesByName.Clear();
            m_applicationPipesByName = null;

            if (m_eventTraceHelper != null)
            {
                m_eventTraceHelper.Dispose();
            }
            m_eventTraceHelper = null;

            m_processNamesListLockObj = null;
            m_processNameToMonitor.Clear();
            m_processNameToMonitor = null;

            lock (m_networkInformationLockObj)
            {
                m_processSavedInformation.Clear();
                m_processSavedInformation = null;
            }
            m_networkInformationLockObj = null;
        }
        #endregion
        #region Start/Stop service

        /// <summary>
        /// Resets the stop event first so a new listening loop does not see the previous
        /// StopService's signal and quit at once. A new thread starts only when none is marked
        /// running, so two calls in a row launch one loop.
        /// </summary>
        public void StartService()
        {
            WriteLog("StartService. Started");
            try
            {
                m_mainStoppingEvent.Reset();
                this.m_serverConnectedCount = 0;

                // Setup and start asynchronous thread.
                if (m_isServerRunning == false)
                {
                    m_isServerRunning = true;
                    m_mainServerThread = new Thread(this.MainServiceListeningThread);
                    m_mainServerThread.Start();
                }
            }
            catch (Exception x)
            {
                WriteLog(x);
            }
            WriteLog("StartService. Ended");
        }

        /// <summary>
        /// Stops any current loop and trace, switches the pipe name and starts again; each loop
        /// iteration reads m_servicePipeName, so the new name applies to every instance created
        /// from then on.
        /// </summary>
        public void StartService(String serverNamedpipe)
        {
            WriteLog("StartService({0}). Started", serverNamedpipe);
            try
            {
                this.StopService();
                this.m_servicePipeName = serverNamedpipe;
                this.StartService();
            }
            catch (Exception x)
            {
                WriteLog(x);
            }
            WriteLog("StartService. Ended");
        }

        /// <summary>
        /// Signals the stop event, clears the running flag and sets m_acceptingNewConnection so a
        /// listening thread blocked in WaitAny wakes at once, then stops tracing, closes all server
        /// instances, joins both threads and closes the outgoing client pipe. Exceptions are
        /// logged, not rethrown.
        /// </summary>
        public void StopService()
        {
            WriteLog("StopService. Started");
            try
            {
                m_mainStoppingEvent.Set();
                m_isServerRunning = false;
                m_acceptingNewConnection.Set();


                this.StopEventTraceHelper();


                // Stop main server thread.
                lock (m_serverPipeListLockObj)
                {
                    // Disconnect and close all acquired server.
                    foreach (var aServer in m_allServerPipes.Keys)
                    {
                        try
                        {
                            if (aServer.IsConnected)
                            {
                                aServer.Disconnect();
                            }
                            // Instances are closed but left in m_allServerPipes; Dispose clears
                            // the table, and read or write callbacks that then fail on a closed
                            // instance remove theirs through DisposeStateObj.
                            aServer.Close();
                        }
                        catch
                        { }
                    }
                }

                // Joined only after the stop event is set and the pipes are closed, which together
                // let the loop's WaitAny and its condition return.
                if (null != m_mainServerThread)
                {
                    if (m_mainServerThread.IsAlive)
                        m_mainServerThread.Join();
                }

                if (null != m_eventTraceThread)
                {
                    if (m_eventTraceThread.IsAlive)
                        m_eventTraceThread.Join();
                }


                // The client pipe is closed but kept in m_clientPipe; Dispose disposes it.
                lock (m_queuePipeLockObj)
                {
                    if (m_clientPipe != null)
                    {
                        if (m_clientPipe.IsConnected)
                        {
                            m_clientPipe.Close();
                        }
                    }
                }
            }
            catch (Exception x)
            {
                WriteLog(x);
            }
            WriteLog("StopService. Ended");
        }

        /// <summary>
        /// Counts the instance about to be created and, once that would exceed
        /// MAXIMUM_SERVICE_SERVED, disconnects the tracked instance with the oldest activity time.
        /// Example: with 254 instances tracked the count goes from 254 to 255, the least recently
        /// active one is removed and the count drops back to 254, so the new instance keeps the
        /// total at 254, the limit each NamedPipeServerStream is created with; past that limit its
        /// constructor throws IOException.
        /// </summary>
        private void RecycleOldPipe()
        {
            Interlocked.Increment(ref this.m_serverConnectedCount);
            if (m_serverConnectedCount > MAXIMUM_SERVICE_SERVED)
            {
                NamedPipeServerStream aServer = null;
                lock (m_serverPipeListLockObj)
                {
                    // OrderBy on the DateTime puts the oldest first; First throws
                    // InvalidOperationException on an empty table, which the listening thread's
                    // catch logs before the loop ends.
                    aServer = m_allServerPipes.OrderBy(entry => entry.Value).Select(entry => entry.Key).First();
                }

                if (aServer != null)
                {
                    DisconnectAServerStream(aServer);
                }
            }
        }

        /// <summary>
        /// Only refreshes an instance still in the table; the ContainsKey check keeps the indexer
        /// from adding back an instance already removed by DisconnectAServerStream.
        /// </summary>
        private void UpdateServerStreamActivityTime(NamedPipeServerStream aServer)
        {
            lock (m_serverPipeListLockObj)
            {
                if (m_allServerPipes.ContainsKey(aServer))
                {
                    m_allServerPipes[aServer] = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Removes the instance under the lock and decrements the count only when Remove succeeded,
        /// so a second call for the same instance does not lower it twice; disconnect, close and
        /// dispose run outside the lock.
        /// </summary>
        private void DisconnectAServerStream(NamedPipeServerStream aServer)
        {
            if (aServer != null)
            {
                lock (m_serverPipeListLockObj)
                {
                    if (m_allServerPipes.Remove(aServer))
                        Interlocked.Decrement(ref this.m_serverConnectedCount);
                }

                if (aServer.IsConnected)
                    aServer.Disconnect();
                aServer.Close();
                aServer.Dispose();
            }
        }

        #endregion
        #region MainServerThread
        /// <summary>
        /// Main thread
        /// </summary>
        private void MainServiceListeningThread()
        {
            // Each iteration recycles if needed, creates one new listening instance, records it
            // and blocks until that instance gets a client or the service stops; the loop then
            // ends when the stop event is seen within 100 ms or the running flag is false. One
            // instance waits for a client at a time, while each connected instance stays open for
            // its own callback chain.
            WriteLog("MainServiceListeningThread. Started");
            try
            {
                // Index 0 is the stop event and index 1 the accept signal; WaitAny returns when
                // either is set.
                WaitHandle[] waitNewConnectionHObj = new WaitHandle[] { m_mainStoppingEvent, m_acceptingNewConnection };
                WriteLog("MainServiceListeningThread. Get into loop. Service Pipe Named:{0}", m_servicePipeName);

                do
                {
                    RecycleOldPipe();
                    // Create a pipe with 254 max of connection then Async Wait for a connection to arrive.
                    NamedPipeServerStream aServer = new NamedPipeServerStream(m_servicePipeName,
                                                                              PipeDirection.InOut,
                                                                              MAXIMUM_SERVICE_SERVED,
                                                                              PipeTransmissionMode.Byte,
                                                                              PipeOptions.Asynchronous,
                                                                              PacketConstants.PACKAGE_DEFAULT_BUFFER_SIZE,
                                                                              PacketConstants.PACKAGE_DEFAULT_BUFFER_SIZE,
                                                                              Environment.OSVersion.Platform == PlatformID.Win32NT ? m_servicePipeSecurity : null);
                    // The instance is tracked before the wait begins, so the accept callback finds
                    // an entry to update and StopService can close it while it waits.
                    lock (m_serverPipeListLockObj)
                    {
                        m_allServerPipes.Add(aServer, DateTime.Now);
                    }

                    if (aServer.IsConnected == false)
                    {
                        // The reset comes before BeginWaitForConnection so that a callback firing
                        // quickly, even before WaitAny is reached, leaves the event set; a reset
                        // afterwards could erase that signal and leave WaitAny blocked until the
                        // next client.
                        m_acceptingNewConnection.Reset();
                        WriteLog("MainServiceListeningThread. Waiting for connection");
                        aServer.BeginWaitForConnection(this.ServiceNewConnectionAcceptedCallback, aServer);
                        WaitHandle.WaitAny(waitNewConnectionHObj);
                        WriteLog("MainServiceListeningThread. Connection found or server stop");
                    }
                }
                while (m_mainStoppingEvent.WaitOne(100) == false && m_isServerRunning == true);
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
            finally
            {
                // Cleared on every exit, including one through an exception, so StartService can
                // start a new thread.
                m_isServerRunning = false;
                WriteLog("MainServiceListeningThread. Ended");
            }
        }
        #endregion
        #region ServerCallbacks

        /// <summary>
        /// Completes the wait on the connected instance, stamps its activity time and starts the
        /// first read into the state object's buffer. Whatever happens, the finally block sets
        /// m_acceptingNewConnection so the listening thread goes on to create the next instance. If
        /// EndWaitForConnection throws, aStateObj is still null, so DisposeStateObj does nothing
        /// and the instance stays in the table until recycled or cleared.
        /// </summary>
        private void ServiceNewConnectionAcceptedCallback(IAsyncResult iar)
        {
            WriteLog("ServiceNewConnectionAcceptedCallback. Started");
            StateObject aStateObj = null;
            try
            {
                // Get the pipe
                NamedPipeServerStream aServerStream = (NamedPipeServerStream)iar.AsyncState;
                if (aServerStream != null)
                {
                    aServerStream.EndWaitForConnection(iar);

                    aStateObj = new StateObject();
                    aStateObj.ServerStream = aServerStream;

                    this.UpdateServerStreamActivityTime(aServerStream);
                    // Read async
                    aServerStream.BeginRead(aStateObj.BufferData, 0, aStateObj.BufferData.Length, this.ServiceReceivedRequestCallback, aStateObj);
                }
            }
            catch (ObjectDisposedException objEx)
            {
                this.DisposeStateObj(aStateObj);
                this.WriteLog("NewConnectionAcceptedCallback. ObjectDisposedException:\r\n{0}", objEx);
            }
            catch (InvalidOperationException invalidOperationEx)
            {
                this.DisposeStateObj(aStateObj);
                this.WriteLog("NewConnectionAcceptedCallback. InvalidOperationException:\r\n{0}", invalidOperationEx);
            }
            catch (Exception ex)
            {
                this.DisposeStateObj(aStateObj);
                this.WriteLog("NewConnectionAcceptedCallback. Exception:\r\n{0}", ex);
            }
            finally
            {
                m_acceptingNewConnection.Set();
                // Ends the wait a second time through ServerEndWaitForConnection, which swallows
                // ArgumentException and logs any other exception.
                this.ServerEndWaitForConnection(iar);
            }
            WriteLog("ServiceNewConnectionAcceptedCallback. Ended");
        }

        /// <summary>
        /// Assembles one request from one or more reads into the same buffer, then answers it. Each
        /// read appends at offset ReceivedLength, and the request counts as complete when the last
        /// byte received equals PACKAGE_CONST_TAIL. Example: a request arriving as 20 then 10 bytes
        /// first gives ReceivedLength 20 with no tail, so a read for the remaining space starts at
        /// offset 20; the second gives 30, the 30th byte is the tail, and those 30 bytes are
        /// processed. A read returning 0 starts no further read, ending this client's chain.
        /// </summary>
        private void ServiceReceivedRequestCallback(IAsyncResult iar)
        {
            WriteLog("ServiceReceivedRequestCallback. Started");
            StateObject aStateObj = null;
            try
            {
                aStateObj = this.StreamEndRead(iar);
                if (aStateObj != null)
                {
                    if (aStateObj.EndReadReturnValue > 0)
                    {
                        this.UpdateServerStreamActivityTime(aStateObj.ServerStream);
                        // Get the chunk received, after the earlier chunks of the same request
                        aStateObj.ReceivedLength += aStateObj.EndReadReturnValue;
                        // The copy holds exactly the bytes received so far, so its length is the
                        // packet length that ProcessReceivedRequestPacket checks against the
                        // header.
                        Byte[] bytesArray = new Byte[aStateObj.ReceivedLength];
                        Array.Copy(aStateObj.BufferData, 0, bytesArray, 0, aStateObj.ReceivedLength);
                        if (bytesArray[bytesArray.Length - 1] == PacketConstants.PACKAGE_CONST_TAIL)
                        {
                            CYROTOPacket requestPacket = ProcessReceivedRequestPacket(bytesArray);
                            // The stored packet is the response; its command id, echoed from the
                            // request by GenerateResponse, later tells ServiceSentResponseCallback
                            // whether to close the connection.
                            aStateObj.Packet = requestPacket;

                            // To start asynchronous write response must be sent as bytes.
                            Byte[] response = null;
                            // ProcessReceivedRequestPacket already turns failures into error
                            // packets; this branch covers a null result.
                            if (requestPacket != null)
                            {
                                response = requestPacket.GetBytes();
                            }
                            else
                            {
                                response = GenerateErrorResponse(ResultCode.UnknownError).GetBytes();
                            }

                            // Send response
                            aStateObj.ServerStream.BeginWrite(response, 0, response.Length, this.ServiceSentResponseCallback, aStateObj);
                            // Clearing the request copy does not touch the pending write, which
                            // uses the separate response array.
                            Array.Clear(bytesArray, 0, bytesArray.Length);
                            bytesArray = null;
                        }
                        else
                        {
                            // This write has not sent data totally, request remaining data.
                            aStateObj.ServerStream.BeginRead(aStateObj.BufferData, aStateObj.ReceivedLength, aStateObj.BufferData.Length - aStateObj.ReceivedLength, this.ServiceReceivedRequestCallback, aStateObj);
                        }
                    }
                }
            }
            catch (ObjectDisposedException objEx)
            {
                this.DisposeStateObj(aStateObj);
                this.WriteLog("ReceivedRequestCallback. ObjectDisposedException:\r\n{0}", objEx);
            }
            catch (InvalidOperationException invalidOperationEx)
            {
                this.DisposeStateObj(aStateObj);
                this.WriteLog("ReceivedRequestCallback. InvalidOperationException:\r\n{0}", invalidOperationEx);
            }
            catch (Exception ex)
            {
                this.DisposeStateObj(aStateObj);
                this.WriteLog("ReceivedRequestCallback. Exception:\r\n{0}", ex);
            }
            finally
            {
                // Repeats StreamEndRead on the same result; any exception from that second call is
                // handled inside StreamEndRead.
                this.StreamEndRead(iar);
            }
            WriteLog("ServiceReceivedRequestCallback. Ended");
        }

        /// <summary>
        /// Completes and flushes the response, then either closes the connection or waits for the
        /// next request. It closes only when the stored response carries ClientDisconnectRequest,
        /// which happens only for a successfully handled disconnect: a failed one gets an error
        /// response with CommandId.Void, so the pipe stays open and reads again. A null stored
        /// packet raises NullReferenceException, and the generic catch then disposes the
        /// connection.
        /// </summary>
        private void ServiceSentResponseCallback(IAsyncResult iar)
        {
            WriteLog("ServiceSentResponseCallback. Started");
            StateObject aStateObj = null;
            try
            {
                aStateObj = this.StreamEndWrite(iar);
                if (aStateObj != null)
                {
                    this.UpdateServerStreamActivityTime(aStateObj.ServerStream);
                    if (aStateObj.Packet.Header.CommandId == CommandId.ClientDisconnectRequest)
                    {
                        DisposeStateObj(aStateObj);
                    }
                    else
                    {
                        // Reset receive buffer so that data will not be corrupt for next packet.
                        aStateObj.ResetBuffer();
                        // Reads from offset 0 again, so the next request is assembled from the
                        // start of the buffer.
                        aStateObj.ServerStream.BeginRead(aStateObj.BufferData, 0, aStateObj.BufferData.Length, this.ServiceReceivedRequestCallback, aStateObj);
                    }
                }
            }
            catch (ObjectDisposedException objEx)
            {
                this.DisposeStateObj(aStateObj);
                this.WriteLog("SentResponseCallback. ObjectDisposedException:\r\n{0}", objEx);
            }
            catch (InvalidOperationException invalidOperationEx)
            {
                this.DisposeStateObj(aStateObj);
                this.WriteLog("SentResponseCallback. InvalidOperationException:\r\n{0}", invalidOperationEx);
            }
            catch (Exception ex)
            {
                this.DisposeStateObj(aStateObj);
                this.WriteLog("SentResponseCallback. Exception:\r\n{0}", ex);
            }
            finally
            {
                this.StreamEndWrite(iar);
            }

            WriteLog("ServiceSentResponseCallback. Ended");
        }

        #endregion
        #region Client callbacks
        /// <summary>
        /// Runs after a packet was written to the outgoing client pipe: ends and flushes the write,
        /// then starts a read for the client's reply. Errors are only logged and, unlike in the
        /// server callbacks, nothing is disposed, so m_clientPipe stays for InitializeClient to
        /// reuse.
        /// </summary>
        private void ServiceSentRequestToClientCallback(IAsyncResult iar)
        {
            WriteLog("ServiceSentRequestToClientCallback. Started");
            StateObject aStateObj = null;
            try
            {
                aStateObj = this.StreamEndWrite(iar);
                if (aStateObj != null)
                {
                    // Reset receive buffer so that data will not be corrupt for next packet.
                    aStateObj.ResetBuffer();
                    aStateObj.ClientStream.BeginRead(aStateObj.BufferData, 0, aStateObj.BufferData.Length, this.ServiceReceivedResponseFromClientCallback, aStateObj);
                }
            }
            catch (ObjectDisposedException objEx)
            {
                this.WriteLog("SentRequestCallback. ObjectDisposedException:\r\n{0}", objEx);
            }
            catch (InvalidOperationException invalidOperationEx)
            {
                this.WriteLog("SentRequestCallback. InvalidOperationException:\r\n{0}", invalidOperationEx);
            }
            catch (Exception ex)
            {
                this.WriteLog("SentRequestCallback. Exception:\r\n{0}", ex);
            }
            finally
            {
                this.StreamEndWrite(iar);
            }
            WriteLog("ServiceSentRequestToClientCallback. Ended");
        }

        /// <summary>
        /// Ends the reply read; the bytes left in the state object's buffer are not examined, and
        /// no further read is started.
        /// </summary>
        private void ServiceReceivedResponseFromClientCallback(IAsyncResult iar)
        {
            WriteLog("ServiceReceivedResponseFromClientCallback. Started");
            try
            {
                this.StreamEndRead(iar);
            }
            catch (ObjectDisposedException objEx)
            {
                this.WriteLog("ReceivedResponseCallback. ObjectDisposedException:\r\n{0}", objEx);
            }
            catch (InvalidOperationException invalidOperationEx)
            {
                this.WriteLog("ReceivedResponseCallback. InvalidOperationException:\r\n{0}", invalidOperationEx);
            }
            catch (Exception ex)
            {
                this.WriteLog("ReceivedResponseCallback. Exception:\r\n{0}", ex);
            }
            finally
            {
                this.StreamEndRead(iar);
            }

            WriteLog("ServiceReceivedResponseFromClientCallback. Ended");
        }
        #endregion
        #region App callbacks
        private void ServiceSentRequestToAppCallback(IAsyncResult iar)
        {
        }

        private void ServiceReceivedResponseFromAppCallback(IAsyncResult iar)
        {
        }
        #endregion
        #region Requests from Client
        /// <summary>
        /// Checks the header before dispatch: a type other than Request yields InvalidPacketType
        /// and a length mismatch yields InvalidPacketData. Known client commands go to their
        /// handlers, the all-data request is answered inline, and anything else,
        /// ServiceSendGameServerIpRequest included, gets InvalidCommandId. Any exception becomes an
        /// UnknownError response, so the caller receives an error packet rather than an exception.
        /// </summary>
        private CYROTOPacket ProcessReceivedRequestPacket(Byte[] bytesArray)
        {
            WriteLog("ProcessReceivedRequestPacket. Started");
            CYROTOPacket returnPacket = null;
            try
            {
                CommandId cmdId = CYROTOPacket.GetMainCommand(bytesArray);
                PacketType pType = CYROTOPacket.GetPacketType(bytesArray);
                if (pType != PacketType.Request)
                {
                    returnPacket = GenerateErrorResponse(ResultCode.InvalidPacketType);
                    WriteLog("ProcessReceivedRequestPacket. Invalid package type({0})", pType);
                }
                else
                {
                    int bodyLength = CYROTOPacket.GetBodyLength(bytesArray);
                    int sequence = CYROTOPacket.GetPacketSequence(bytesArray);

                    // The total must be the header, the body and one tail byte. Example: a body
                    // length of 10 requires exactly PACKAGE_LENGTH_HEADER + 11 bytes in total; one
                    // byte more or less is rejected.
                    if (bytesArray.Length - (PacketConstants.PACKAGE_LENGTH_HEADER + 1) != bodyLength)
                    {
                        returnPacket = GenerateErrorResponse(ResultCode.InvalidPacketData);
                        WriteLog("ProcessReceivedRequestPacket. Invalid package length(Total:{0}, Body:{1})", bytesArray.Length, bodyLength);
                    }
                    else
                    {
                        switch (cmdId)
                        {
                            case CommandId.ClientConnectRequest:
                                {
                                    returnPacket = ProcessClientConnectRequest(bytesArray);
                                }
                                break;
                            case CommandId.ClientDisconnectRequest:
                                {
                                    returnPacket = ProcessClientDisconnectRequest(bytesArray);
                                }
                                break;
                            case CommandId.ClientAskForMonitorGameRequest:
                                {
                                    returnPacket = ProcessClientAskForMonitorGameRequest(bytesArray);
                                }
                                break;
                            case CommandId.ClientAskForStopMonitorRequest:
                                {
                                    returnPacket = ProcessClientAskForStopMonitorRequest(bytesArray);
                                }
                                break;
                            case CommandId.ClientAskForAllDataRequest:
                                {
                                    // Each entry is copied into a new object under the lock, so
                                    // the response keeps its values even if a trace event clears
                                    // and refills m_processSavedInformation while the reply is
                                    // being sent. After a stop request the list is empty and the
                                    // response carries no entries.
                                    List<BelneVoTargetData> allData = new List<BelneVoTargetData>();
                                    lock (m_networkInformationLockObj)
                                    {
                                        foreach (BelneVoTargetData target in m_processSavedInformation)
                                        {
                                            BelneVoTargetData allDataObj = new BelneVoTargetData() 
                                            { 
                                                TargetIp = target.TargetIp,
                                                Port = target.Port,
                                                IsUDP = target.IsUDP,
                                                IsClosed = target.IsClosed,
                                                BytesSent = target.BytesSent,
                                                BytesReceived = target.BytesReceived
                                            };
                                            allData.Add(allDataObj);
                                        }
                                    }

                                    // The reply carries the request's sequence and
                                    // ResultCode.Success.
                                    returnPacket = new BelneVoSendAllDataResponsePkt(sequence, ResultCode.Success, allData);
                                    WriteLog("BelneVoSendAllDataResponsePkt. Ended({0})", returnPacket);
                                }
                                break;
                            case CommandId.ServiceSendGameServerIpRequest:
                            default:
                                {
                                    returnPacket = GenerateErrorResponse(ResultCode.InvalidCommandId);
                                    WriteLog("ProcessReceivedRequestPacket. Invalid command id({0})", cmdId);
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                returnPacket = GenerateErrorResponse(ResultCode.UnknownError);
                WriteLog(ex);
            }
            WriteLog("ProcessReceivedRequestPacket. Ended({0})", returnPacket);
            return returnPacket;
        }

        /// <summary>
        /// Parses the connect packet, marks the client as connected and echoes its command id and
        /// sequence with Success; if Parse throws, the reply is UnknownError and the flag keeps its
        /// earlier value.
        /// </summary>
        private CYROTOPacket ProcessClientConnectRequest(Byte[] bytesArray)
        {
            WriteLog("ProcessClientConnectRequest. Started");
            CYROTOPacket returnPacket = null;
            try
            {
                BelneVoConnectRequestPkt connectPack = new BelneVoConnectRequestPkt();
                connectPack.Parse(bytesArray);

                m_isBelneVoConnected = true;
                returnPacket = GenerateResponse(connectPack, ResultCode.Success);
            }
            catch (Exception ex)
            {
                returnPacket = GenerateErrorResponse(ResultCode.UnknownError);
                WriteLog(ex);
            }
            WriteLog("ProcessClientConnectRequest. Ended({0})", returnPacket);
            return returnPacket;
        }


        /// <summary>
        /// Same pattern for disconnect: the Success response echoes ClientDisconnectRequest, which
        /// makes ServiceSentResponseCallback close this connection once the reply is sent.
        /// </summary>
        private CYROTOPacket ProcessClientDisconnectRequest(Byte[] bytesArray)
        {
            WriteLog("ProcessClientDisconnectRequest. Started");
            CYROTOPacket returnPacket = null;
            try
            {
                BelneVoDisconnectRequestPkt disconnectPack = new BelneVoDisconnectRequestPkt();
                disconnectPack.Parse(bytesArray);

                m_isBelneVoConnected = false;
                returnPacket = GenerateResponse(disconnectPack, ResultCode.Success);
            }
            catch (Exception ex)
            {
                returnPacket = GenerateErrorResponse(ResultCode.UnknownError);
                WriteLog(ex);
            }
            WriteLog("ProcessClientDisconnectRequest. Ended({0})", returnPacket);
            return returnPacket;
        }

        /// <summary>
        /// Stops tracing before parsing, so tracing stops even when the packet fails to parse,
        /// while the name list and saved data are cleared only after a successful parse. An
        /// all-data request afterwards returns an empty list.
        /// </summary>
        private CYROTOPacket ProcessClientAskForStopMonitorRequest(Byte[] bytesArray)
        {
            WriteLog("ProcessClientAskForStopMonitorRequest. Started");
            CYROTOPacket returnPacket = null;
            try
            {
                this.StopEventTraceHelper();

                BelneVoAskForStopMonitorRequestPkt stopMonitorPack = new BelneVoAskForStopMonitorRequestPkt();
                stopMonitorPack.Parse(bytesArray);

                // Clear out a list of process need to be monitor.
                lock (m_processNamesListLockObj)
                {
                    m_processNameToMonitor.Clear();
                }

                lock (m_networkInformationLockObj)
                {
                    m_processSavedInformation.Clear();
                }

                returnPacket = GenerateResponse(stopMonitorPack, ResultCode.Success);
            }
            catch (Exception ex)
            {
                returnPacket = GenerateErrorResponse(ResultCode.UnknownError);
                WriteLog(ex);
            }
            WriteLog("ProcessClientAskForStopMonitorRequest. Ended({0})", returnPacket);
            return returnPacket;
        }

        /// <summary>
        /// Starts tracing before parsing, so a malformed packet still leaves the trace running with
        /// the old name list unchanged; after a successful parse the list is replaced by the
        /// requested names and the client is marked connected.
        /// </summary>
        private CYROTOPacket ProcessClientAskForMonitorGameRequest(Byte[] bytesArray)
        {
            WriteLog("ProcessClientAskForMonitorGameRequest. Started");
            CYROTOPacket returnPacket = null;
            try
            {
                // Event trace helper start.
                this.StartEventTraceHelper();

                BelneVoAskForMonitorGameRequestPkt monitorPack = new BelneVoAskForMonitorGameRequestPkt();
                monitorPack.Parse(bytesArray);

                if(m_isBelneVoConnected == false)
                {
                    m_isBelneVoConnected = true;
                }

                // Add the process that need to be monitor.
                lock (m_processNamesListLockObj)
                {
                    if (m_processNameToMonitor.Count > 0)
                    {
                        m_processNameToMonitor.Clear();
                    }

                    // Each name is added as given, and one containing .exe also adds the part
                    // before its first .exe unless already present. Example: 'game.exe' and 'tool'
                    // become 'game.exe', 'game' and 'tool'. A name sent twice is added twice,
                    // which does not change matching.
                    foreach (String processName in monitorPack.ProcessName)
                    {
                        m_processNameToMonitor.Add(processName);
                        if (processName.Contains(".exe"))
                        {
                            string plainProcName = processName.Substring(0, processName.IndexOf(".exe")); 
                            if (!m_processNameToMonitor.Contains(plainProcName))
                            {
                                m_processNameToMonitor.Add(plainProcName);
                            }
                        }
                    }
                }

                returnPacket = GenerateResponse(monitorPack, ResultCode.Success);
            }
            catch (Exception ex)
            {
                returnPacket = GenerateErrorResponse(ResultCode.UnknownError);
                WriteLog(ex);
            }
            WriteLog("ProcessClientAskForGameServerIpRequest. Ended({0})", returnPacket);
            return returnPacket;
        }

        /// <summary>
        /// Sends a packet to the client over the shared outgoing pipe; the write completes in
        /// ServiceSentRequestToClientCallback, which then reads the reply. InitializeClient returns
        /// m_clientPipe even when connecting failed, in which case BeginWrite throws and the
        /// exception is only logged here.
        /// </summary>
        private void SendTargetIpToClient(CYROTOPacket package)
        {
            WriteLog("SendTargetIpToClient. Started");
            NamedPipeClientStream aClient = InitializeClient();
            if (aClient != null)
            {
                try
                {
                    Byte[] sendData = package.GetBytes();

                    // Only ClientStream is set, so StreamEndWrite and StreamEndRead act on the
                    // client pipe alone.
                    StateObject connStateObj = new StateObject();
                    connStateObj.ClientStream = aClient;
                    connStateObj.Packet = package;
                    aClient.BeginWrite(sendData, 0, sendData.Length, this.ServiceSentRequestToClientCallback, connStateObj);
                }
                catch (Exception ex)
                {
                    WriteLog(ex);
                }
            }
            WriteLog("SendTargetIpToClient. Ended");
        }
        #endregion
        #region Client communication
        /// <summary>
        /// Creates the pipe object once and connects it when not connected, all under
        /// m_queuePipeLockObj so concurrent callers share one pipe. Connect waits up to 5000 ms and
        /// throws on timeout; that exception is logged and the unconnected pipe is still returned.
        /// The 1000 ms read and write timeouts are set only when the stream reports CanTimeout.
        /// </summary>
        private NamedPipeClientStream InitializeClient()
        {
            WriteLog("InitializeClient({0}). Started", m_belnevoClientPipeName);
            try
            {
                lock (m_queuePipeLockObj)
                {
                    if (m_clientPipe == null)
                    {
                        WriteLog("InitializeClient. Current pipe is null");
                        m_clientPipe = new NamedPipeClientStream(".", m_belnevoClientPipeName, 
                                                                    PipeDirection.InOut,
                                                                    PipeOptions.Asynchronous);
                    }

                    WriteLog("InitializeClient. Pipe connection status:{0}", m_clientPipe.IsConnected);
                    if (m_clientPipe.IsConnected == false)
                    {
                        WriteLog("InitializeClient. a pipe send connect request");
                        m_clientPipe.Connect(5000);
                        WriteLog("InitializeClient. a pipe check for timeout properties");
                        if (m_clientPipe.CanTimeout)
                        {
                            m_clientPipe.ReadTimeout = 1000;
                            m_clientPipe.WriteTimeout = 1000;
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
            WriteLog("InitializeClient. Ended");
            return m_clientPipe;
        }
        #endregion
        #region EventTraceHelper callbacks
        /// <summary>
        /// Handles a connection update from the trace helper: if the event's process name matches
        /// any monitored name, the saved data is replaced with all current connections of that
        /// process id. A match is a case-insensitive equality or a case-sensitive substring in
        /// either direction. Example: monitored 'game' matches an event for 'game.exe' through
        /// Contains, and 'Game.EXE' matches 'game.exe' through the equality.
        /// </summary>
        private void EventTraceEventReceivedAndLoaded(NetworkConnectionUpdatedEventArgs eventArgs)
        {
            try
            {
                bool isInsideList = false;
                lock (m_processNamesListLockObj)
                {
                    foreach (String targetProc in m_processNameToMonitor)
                    {
                        // An empty event process name is contained in every monitored name, so it
                        // matches whenever the list is non-empty; a null name makes Contains
                        // throw, and the catch below logs it.
                        if(targetProc.Equals(eventArgs.NetworkConnectionInformation.ProcessName, StringComparison.InvariantCultureIgnoreCase) 
                            || targetProc.Contains(eventArgs.NetworkConnectionInformation.ProcessName) 
                            || eventArgs.NetworkConnectionInformation.ProcessName.Contains(targetProc))
                        {
                            isInsideList = true;
                        }
                    }
                }

                // The name lock is released before the connections are read, so the two locks are
                // never held together here.
                if (isInsideList)
                {
                    List<NetworkConnection> connections = this.m_eventTraceHelper.ProcessConnections.GetConnections(eventArgs.NetworkConnectionInformation.ProcessId);
                    if (connections != null && connections.Count > 0)
                    {
                        lock (m_networkInformationLockObj)
                        {
                            // Clearing first means the list holds only the latest matching
                            // process; an event whose process has no connections leaves the
                            // previous data in place.
                            m_processSavedInformation.Clear();
                            foreach (NetworkConnection conn in connections)
                            {
                                // TargetIp is stored in the numeric form returned by
                                // NetworkInformation.IpToUint.
                                BelneVoTargetData targetData = new BelneVoTargetData()
                                {
                                    TargetIp = NetworkInformation.IpToUint(conn.TargetIp),
                                    Port = conn.Port,
                                    IsUDP = conn.IsUDP,
                                    IsClosed = conn.IsClosed,
                                    BytesSent = conn.BytesSent,
                                    BytesReceived = conn.BytesReceived
                                };
                                m_processSavedInformation.Add(targetData);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
        }

        private void EventTraceMessageReceived(MessageReceivedEventArgs eventArgs)
        {
        }
        #endregion
        #region Miscellaneous
        /// <summary>
        /// Every overload ends here, and the text goes out only through MessageReceived.
        /// </summary>
        private void WriteLog(String message)
        {
            InvokeMessageReceived(message);
        }

        /// <summary>
        /// Used for exceptions and packets; the text is whatever ToString gives, and a null
        /// argument throws NullReferenceException.
        /// </summary>
        private void WriteLog(Object message)
        {
            WriteLog(message.ToString());
        }

        /// <summary>
        /// String.Format renders a null argument as empty text, so a null returnPacket logs as
        /// nothing; more placeholders than arguments throws FormatException.
        /// </summary>
        private void WriteLog(String format, params Object[] args)
        {
            WriteLog(String.Format(format, args));
        }

        /// <summary>
        /// Ends a wait for connection, swallowing ArgumentException and logging any other
        /// exception, so exceptions from the End call stay inside this method.
        /// </summary>
        private void ServerEndWaitForConnection(IAsyncResult iar)
        {
            try
            {
                NamedPipeServerStream aServerStream = (NamedPipeServerStream)iar.AsyncState;
                if (aServerStream != null)
                    aServerStream.EndWaitForConnection(iar);

            }
            catch (ArgumentException)
            {
            }
            catch (Exception ex)
            {
                this.WriteLog("ServerEndWaitForConnection. Exception:\r\n{0}", ex);
            }
        }

        /// <summary>
        /// Ends a read on whichever stream the state object holds and stores the byte count in
        /// EndReadReturnValue; if both streams were set, the client count would overwrite the
        /// server count. Exceptions are swallowed (ArgumentException) or logged, and the state
        /// object is returned either way, so EndReadReturnValue keeps its earlier value when
        /// EndRead failed.
        /// </summary>
        private StateObject StreamEndRead(IAsyncResult iar)
        {
            StateObject aStateObj = null;
            try
            {
                aStateObj = (StateObject)iar.AsyncState;
                if (aStateObj != null)
                {
                    if (aStateObj.ServerStream != null)
                    {
                        aStateObj.EndReadReturnValue = aStateObj.ServerStream.EndRead(iar);
                    }

                    if (aStateObj.ClientStream != null)
                    {
                        aStateObj.EndReadReturnValue = aStateObj.ClientStream.EndRead(iar);
                    }
                }
            }
            catch (ArgumentException)
            {
            }
            catch (Exception ex)
            {
                this.WriteLog("StreamEndRead. Exception:\r\n{0}", ex);
            }

            return aStateObj;
        }

        /// <summary>
        /// Ends and flushes a write on the state object's server or client stream, handling
        /// exceptions as StreamEndRead does and returning the state object even when EndWrite
        /// failed, so callers go on to their next step either way.
        /// </summary>
        private StateObject StreamEndWrite(IAsyncResult iar)
        {
            StateObject aStateObj = null;
            try
            {
                aStateObj = (StateObject)iar.AsyncState;
                if (aStateObj != null)
                {
                    if (aStateObj.ServerStream != null)
                    {
                        aStateObj.ServerStream.EndWrite(iar);
                        aStateObj.ServerStream.Flush();
                    }

                    if (aStateObj.ClientStream != null)
                    {
                        aStateObj.ClientStream.EndWrite(iar);
                        aStateObj.ClientStream.Flush();
                    }
                }
            }
            catch (ArgumentException)
            {
            }
            catch (Exception ex)
            {
                this.WriteLog("StreamEndWrite. Exception:\r\n{0}", ex);
            }
            return aStateObj;
        }

        private CYROTOPacket GenerateDefaultResponse()
        {
            return new CYROTOPacket(PacketType.Response, CommandId.Void, 0, ResultCode.UnknownError);
        }

        /// <summary>
        /// Error responses carry CommandId.Void and sequence 0 instead of the request's values.
        /// </summary>
        private CYROTOPacket GenerateErrorResponse(ResultCode result)
        {
            return new CYROTOPacket(PacketType.Response, CommandId.Void, 0, result);
        }

        /// <summary>
        /// Echoes the request's command id and sequence; ServiceSentResponseCallback relies on the
        /// echoed command id to recognise a disconnect.
        /// </summary>
        private CYROTOPacket GenerateResponse(CYROTOPacket reqPacket, ResultCode result)
        {
            return new CYROTOPacket(PacketType.Response, reqPacket.Header.CommandId, reqPacket.Header.Sequence, result);
        }
        #endregion
        #region EventTrace Methods
        /// <summary>
        /// Creates the helper and hooks both handlers only once, then starts a trace thread unless
        /// one is alive. While tracing runs, a second monitor request therefore changes only the
        /// name list; after StopEventTraceHelper has nulled both, the next request builds them
        /// afresh.
        /// </summary>
        private void StartEventTraceHelper()
        {
            if (m_eventTraceHelper == null)
            {
                m_eventTraceHelper = new EventTraceHelper();
                // The delegates are kept in fields so the same instances can later be removed.
                m_eventTraceHelper.EventTraceMessageReceived += m_eventTraceMessageReceivedDel 
                    = new EventTraceMessageReceivedDel(EventTraceMessageReceived);
                m_eventTraceHelper.EventTraceEventReceivedAndLoaded += m_eventTraceEventReceivedAndLoadedDel 
                    = new EventTraceEventReceivedAndLoadedDel(EventTraceEventReceivedAndLoaded);
            }

            if (m_eventTraceThread == null || !m_eventTraceThread.IsAlive)
            {
                // The delegate reads m_eventTraceHelper when the thread runs, so the field must
                // still hold the helper then; StopEventTraceHelper nulls it only after this thread
                // has ended.
                m_eventTraceThread = new Thread(delegate()
                {
                    WriteLog("EventTraceThread. Started");
                    m_eventTraceHelper.Start();
                    WriteLog("EventTraceThread. Ended");
                });
                m_eventTraceThread.Start();
            }
        }

        /// <summary>
        /// Unhooks the handlers first so later trace events no longer reach this class, then stops
        /// the helper until its thread ends, disposes it and clears both fields. The helper and its
        /// thread are created together in StartEventTraceHelper, so m_eventTraceThread is set
        /// whenever the helper is. With no helper, it only joins a leftover thread.
        /// </summary>
        private void StopEventTraceHelper()
        {
            if (m_eventTraceHelper != null)
            {
                m_eventTraceHelper.EventTraceMessageReceived -= m_eventTraceMessageReceivedDel;
                m_eventTraceMessageReceivedDel = null;

                m_eventTraceHelper.EventTraceEventReceivedAndLoaded -= m_eventTraceEventReceivedAndLoadedDel;
                m_eventTraceEventReceivedAndLoadedDel = null;

                // Stopped until its thread has ended, even while it is still starting and resets the stop,
                // and only then disposed: the trace callback runs until that thread has closed the trace.
                do
                {
                    m_eventTraceHelper.Stop();
                }
                while (!m_eventTraceThread.Join(100));

                m_eventTraceHelper.Dispose();
                m_eventTraceHelper = null;
            }

            if (m_eventTraceThread != null)
            {
                m_eventTraceThread.Join();
            }
            m_eventTraceThread = null;
        }
        #endregion
        #region Dispose of the Server and client stream objects
        /// <summary>
        /// Closes the connection behind a state object: a server stream goes through
        /// DisconnectAServerStream, which also removes it from the table and lowers the count;
        /// otherwise a client stream is closed, disposed and cleared from the state object. Null
        /// input is ignored.
        /// </summary>
        private void DisposeStateObj(StateObject stateObj)
        {
            if (stateObj != null)
            {
                if (stateObj.ServerStream != null)
                {
                    this.DisconnectAServerStream(stateObj.ServerStream);
                }
                else if (stateObj.ClientStream != null)
                {
                    if (stateObj.ClientStream.IsConnected)
                        stateObj.ClientStream.Close();
                    stateObj.ClientStream.Dispose();
                    stateObj.ClientStream = null;
                }
            }
        }
        #endregion
    }
}
