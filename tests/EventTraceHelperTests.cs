/*
 * Tests for the event tracing helper, the IPv4 event decoding and the per-process connection list.
 * Events are fed by appending lines to the file named in ETW_EVENTS_FILE, each line giving an
 * event id, a process id, a remote address, a port and a byte count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using CYROTO.Services.EventTraceWindows;
using Xunit;

namespace BelneVo.Service.Tests
{
    public class EventTraceHelperTests
    {
        /// <summary>
        /// Points the event-tracing stand-in at a new, empty events file.
        /// </summary>
        public static string NewEventsFile()
        {
            string eventsFile = Path.GetTempFileName();
            // The variable is process-wide, so every helper created afterwards in this test
            // process reads this file.
            Environment.SetEnvironmentVariable("ETW_EVENTS_FILE", eventsFile);
            return eventsFile;
        }

        [Fact]
        public void Start_RecordsTheKernelNetworkEventsOfAProcess()
        {
            string eventsFile = NewEventsFile();
            var ownProcess = Process.GetCurrentProcess();
            var received = new List<NetworkInformation>();
            var helper = new EventTraceHelper();
            helper.EventTraceEventReceivedAndLoaded += eventArgs => { lock (received) received.Add(eventArgs.NetworkConnectionInformation); };
            bool started = false;
            // Start is run on its own thread, and that thread is only joined after Stop, so Start
            // is expected to keep running until Stop and then return true.
            var traceThread = new Thread(() => started = helper.Start());
            traceThread.Start();

            // Event 10 (TCP send, 100 bytes) and event 11 (TCP receive, 40 bytes) to the same
            // endpoint should merge into one connection.
            File.AppendAllText(eventsFile, string.Format("10 {0} 1.2.3.4 443 100\n11 {0} 1.2.3.4 443 40\n", ownProcess.Id));
            // Polls at most 200 times 50 ms, about 10 seconds, for both events.
            for (int i = 0; i < 200 && received.Count < 2; i++)
            {
                Thread.Sleep(50);
            }
            // Read while the helper is still running, before Stop.
            List<NetworkConnection> connections = helper.ProcessConnections.GetConnections((uint)ownProcess.Id);
            helper.Stop();

            Assert.True(traceThread.Join(10000));
            Assert.True(started);
            Assert.Equal(2, received.Count);
            // The process name is filled in from the event's process id.
            Assert.Equal(ownProcess.ProcessName, received[0].ProcessName);
            var connection = Assert.Single(connections);
            Assert.Equal(IPAddress.Parse("1.2.3.4"), connection.TargetIp);
            Assert.Equal(443, connection.Port);
            Assert.False(connection.IsUDP);
            Assert.Equal(100u, connection.BytesSent);
            Assert.Equal(40u, connection.BytesReceived);
            File.Delete(eventsFile);
        }

        [Fact]
        public void Dispose_ReturnsForAHelperThatNeverStarted()
        {
            // Dispose runs on a background thread so that a hang fails the Join after 5 seconds
            // instead of stopping the test run.
            var dispose = new Thread(() => new EventTraceHelper().Dispose()) { IsBackground = true };
            dispose.Start();
            Assert.True(dispose.Join(5000));
        }

        [Fact]
        public void NetworkInformation_TakesOnlyIPv4NetworkEvents()
        {
            // Id 26 is none of the six accepted ids, so the method returns false before the record
            // pointer is used, which is why IntPtr.Zero is enough.
            Assert.False(new NetworkInformation().LoadDataFromEventRecord(IntPtr.Zero, 26));
            Assert.Equal(IPAddress.Parse("10.1.2.3"), new IPAddress(NetworkInformation.IpToUint(IPAddress.Parse("10.1.2.3"))));
        }

        [Fact]
        public void ProcessConnectionList_KeepsEndpointsApartAndAddsBytesByDirection()
        {
            var list = new ProcessConnectionList(true);
            var server = IPAddress.Parse("5.6.7.8");
            // Trace for process 7: these first three events share endpoint and protocol, so they
            // merge into one connection with 10 + 5 = 15 bytes sent and 30 received.
            list.AddNetworkConnection(new NetworkInformation { ProcessId = 7, TargetIp = server, Port = 80, BytesSent = 10 });
            list.AddNetworkConnection(new NetworkInformation { ProcessId = 7, TargetIp = server, Port = 80, BytesReceived = 30 });
            list.AddNetworkConnection(new NetworkInformation { ProcessId = 7, TargetIp = server, Port = 80, BytesSent = 5 });
            // UDP to the same address and port is kept as a separate connection.
            list.AddNetworkConnection(new NetworkInformation { ProcessId = 7, TargetIp = server, Port = 80, IsUDP = true, BytesSent = 1 });
            list.AddNetworkConnection(new NetworkInformation { ProcessId = 7, TargetIp = server, Port = 81, IsClosed = true });
            list.AddNetworkConnection(new NetworkInformation { ProcessId = 8, TargetIp = server, Port = 80, BytesSent = 2 });

            // Connections come back in the order they were first added, which the index checks
            // below rely on.
            List<NetworkConnection> connections = list.GetConnections(7);

            Assert.Equal(3, connections.Count);
            Assert.Equal(15u, connections[0].BytesSent);
            Assert.Equal(30u, connections[0].BytesReceived);
            Assert.False(connections[0].IsClosed);
            Assert.True(connections[1].IsUDP);
            Assert.Equal(1u, connections[1].BytesSent);
            Assert.True(connections[2].IsClosed);
            Assert.Single(list.GetConnections(8));
            // An unknown process id gives null, not an empty list.
            Assert.Null(list.GetConnections(9));
        }
    }
}
