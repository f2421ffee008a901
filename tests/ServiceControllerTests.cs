/*
 * Tests of ServiceController over its named pipe. xUnit builds a new instance for each test, so
 * each test gets its own started service on a unique pipe name and its own events file, and
 * Dispose stops and disposes the service and deletes the file. The static helpers Connect, Send
 * and AskForAllData are also used by the host tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Threading;
using BelneVo.Service.Client.Packet;
using BelneVo.Service.InteractService;
using BelneVo.Service.PacketBase;
using Xunit;

namespace BelneVo.Service.Tests
{
    public class ServiceControllerTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps pipe names apart between tests.
        /// </summary>
        private readonly string m_pipeName = "BelneVoTest" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Initialized before the constructor body runs, so the service created there reads this
        /// events file.
        /// </summary>
        private readonly string m_eventsFile = EventTraceHelperTests.NewEventsFile();
        private readonly ServiceController m_service;

        public ServiceControllerTests()
        {
            m_service = new ServiceController(m_pipeName);
            m_service.StartService();
        }

        public void Dispose()
        {
            m_service.StopService();
            m_service.Dispose();
            File.Delete(m_eventsFile);
        }

        internal static NamedPipeClientStream Connect(string pipeName)
        {
            // "." is the local machine.
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            // Throws if no server answers within 5 seconds.
            pipe.Connect(5000);
            return pipe;
        }

        internal static byte[] Send(NamedPipeClientStream pipe, byte[] request)
        {
            pipe.Write(request, 0, request.Length);
            pipe.Flush();
            // One read into a 4096-byte buffer: each reply is expected to arrive whole in a single
            // read.
            byte[] buffer = new byte[4096];
            var read = pipe.ReadAsync(buffer, 0, buffer.Length);
            Assert.True(read.Wait(10000), "The service did not reply.");
            // Only the bytes actually read are returned.
            return buffer.Take(read.Result).ToArray();
        }

        internal static BelneVoSendAllDataResponsePkt AskForAllData(NamedPipeClientStream pipe)
        {
            var response = new BelneVoSendAllDataResponsePkt();
            response.Parse(Send(pipe, new BelneVoAskForAllDataRequestPkt().GetBytes()));
            return response;
        }

        [Fact]
        public void Client_MonitorsAProcessAndGetsItsConnections()
        {
            var ownProcess = Process.GetCurrentProcess();
            using (var otherProcess = Process.Start("sleep", "30"))
            using (var pipe = Connect(m_pipeName))
            {
                Assert.Equal(ResultCode.Success, CYROTOPacket.GetResultCode(Send(pipe, new BelneVoConnectRequestPkt().GetBytes())));
                var monitor = new BelneVoAskForMonitorGameRequestPkt(new[] { "game.exe", ownProcess.ProcessName + ".exe" });
                // The first monitor request arrives in two chunks.
                byte[] monitorBytes = monitor.GetBytes();
                // The first 5 bytes are sent, then, after a pause, the rest, so the service must
                // put together a request split over two reads; the reply is only awaited after the
                // second part.
                pipe.Write(monitorBytes, 0, 5);
                pipe.Flush();
                Thread.Sleep(200);
                Assert.Equal(ResultCode.Success, CYROTOPacket.GetResultCode(Send(pipe, monitorBytes.Skip(5).ToArray())));
                Assert.Equal(ResultCode.Success, CYROTOPacket.GetResultCode(Send(pipe, monitor.GetBytes())));

                // For this process: TCP 1200 sent and 800 received to port 443, UDP 60 sent and 90
                // received to port 53, and a connect followed by a disconnect to port 8080. The
                // other process's send to port 80 must not show up, since it is not monitored,
                // which leaves 3 records.
                File.AppendAllText(m_eventsFile, string.Format(
                    "10 {0} 93.184.216.34 443 1200\n11 {0} 93.184.216.34 443 800\n42 {0} 8.8.8.8 53 60\n43 {0} 8.8.8.8 53 90\n" +
                    "12 {0} 10.0.0.5 8080 0\n13 {0} 10.0.0.5 8080 0\n10 {1} 1.1.1.1 80 5\n", ownProcess.Id, otherProcess.Id));
                BelneVoSendAllDataResponsePkt allData = AskForAllData(pipe);
                // Polls at most 100 times 100 ms until all three records appear.
                for (int i = 0; i < 100 && allData.PacketList.Count < 3; i++)
                {
                    Thread.Sleep(100);
                    allData = AskForAllData(pipe);
                }
                otherProcess.Kill();

                Assert.Equal(ResultCode.Success, allData.GetResultCode());
                Assert.Equal(3, allData.PacketList.Count);
                var tcp = allData.PacketList.Single(target => target.Port == 443);
                // The record holds the address as a uint, turned back into an address here.
                Assert.Equal(IPAddress.Parse("93.184.216.34"), new IPAddress(tcp.TargetIp));
                Assert.Equal(new object[] { false, false, 1200u, 800u }, new object[] { tcp.IsUDP, tcp.IsClosed, tcp.BytesSent, tcp.BytesReceived });
                var udp = allData.PacketList.Single(target => target.Port == 53);
                Assert.Equal(new object[] { true, false, 60u, 90u }, new object[] { udp.IsUDP, udp.IsClosed, udp.BytesSent, udp.BytesReceived });
                // The disconnect was the latest event for port 8080, so that connection is closed.
                Assert.True(allData.PacketList.Single(target => target.Port == 8080).IsClosed);

                Assert.Equal(ResultCode.Success, CYROTOPacket.GetResultCode(Send(pipe, new BelneVoAskForStopMonitorRequestPkt().GetBytes())));
                // After stop monitor, no records are returned.
                Assert.Empty(AskForAllData(pipe).PacketList);
                Assert.Equal(ResultCode.Success, CYROTOPacket.GetResultCode(Send(pipe, new BelneVoDisconnectRequestPkt().GetBytes())));
            }
        }

        [Fact]
        public void Client_GetsTheErrorOfABadRequest()
        {
            using (var pipe = Connect(m_pipeName))
            {
                var response = new CYROTOPacket(PacketType.Response, CommandId.ClientConnectRequest);
                // A packet of type Response sent as a request is answered with InvalidPacketType;
                // the same pipe stays usable for the next checks.
                Assert.Equal(ResultCode.InvalidPacketType, CYROTOPacket.GetResultCode(Send(pipe, response.GetBytes())));

                byte[] lengthDisagrees = new BelneVoConnectRequestPkt().GetBytes();
                // Overwriting the length byte makes the declared length disagree with the bytes
                // sent, which gives InvalidPacketData.
                lengthDisagrees[PacketConstants.INDEX_PACKAGE_LENGTH] = 5;
                Assert.Equal(ResultCode.InvalidPacketData, CYROTOPacket.GetResultCode(Send(pipe, lengthDisagrees)));

                var ping = new CYROTOPacket(PacketType.Request, CommandId.DataPing);
                // DataPing is not a command the service takes as a request, so it answers
                // InvalidCommandId.
                Assert.Equal(ResultCode.InvalidCommandId, CYROTOPacket.GetResultCode(Send(pipe, ping.GetBytes())));
            }
        }

        [Fact]
        public void Client_KeepsItsPipeWhileMoreThanTheMaximumOfOthersComeAndGo()
        {
            using (var pipe = Connect(m_pipeName))
            {
                // 260 short-lived clients connect, talk and disconnect one after another while the
                // first pipe stays open.
                for (int i = 0; i < 260; i++)
                {
                    using (var other = Connect(m_pipeName))
                    {
                        Assert.Equal(ResultCode.Success, CYROTOPacket.GetResultCode(Send(other, new BelneVoConnectRequestPkt().GetBytes())));
                        Assert.Equal(ResultCode.Success, CYROTOPacket.GetResultCode(Send(other, new BelneVoDisconnectRequestPkt().GetBytes())));
                    }
                }

                // The first client must still get an answer after all of them.
                Assert.Equal(ResultCode.Success, CYROTOPacket.GetResultCode(Send(pipe, new BelneVoConnectRequestPkt().GetBytes())));
            }
        }

        [Fact]
        public void StartService_ServesOnThePipeItIsGiven()
        {
            string otherPipeName = m_pipeName + "Other";
            // StartService is given a second name on a service that is already running; a client
            // must then be able to connect on that name.
            m_service.StartService(otherPipeName);

            using (var pipe = Connect(otherPipeName))
            {
                Assert.Equal(ResultCode.Success, CYROTOPacket.GetResultCode(Send(pipe, new BelneVoConnectRequestPkt().GetBytes())));
            }
        }
    }
}
