/*
 * End-to-end tests of the console host: each one starts the host executable under mono with a pipe
 * name, talks to it over that pipe, then writes a line to its standard input and expects a zero
 * exit code within 10 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BelneVo.Service.Client.Packet;
using BelneVo.Service.PacketBase;
using Xunit;

namespace BelneVo.Service.Tests
{
    public class ProgramTests
    {
        private static Process StartHost(string pipeName)
        {
            string hostPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelneVo.Service.InteractService.exe");
            // The pipe name is the host's only argument, which Program reads as args[0].
            var startInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", hostPath, pipeName))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            Process host = Process.Start(startInfo);
            // Reading the redirected output keeps the host's printed messages from filling the
            // output pipe and blocking it.
            host.BeginOutputReadLine();
            return host;
        }

        [Fact]
        public void Host_ServesItsPipeAndStopsCleanlyOnALineWhileMonitoring()
        {
            string eventsFile = EventTraceHelperTests.NewEventsFile();
            // A running "sleep" process serves as the monitored game; it is asked for below as
            // "sleep.exe".
            using (var game = Process.Start("sleep", "30"))
            using (var host = StartHost("BelneVoProgramTestPipe"))
            {
                using (var pipe = ServiceControllerTests.Connect("BelneVoProgramTestPipe"))
                {
                    var monitor = new BelneVoAskForMonitorGameRequestPkt(new[] { "sleep.exe" });
                    Assert.Equal(ResultCode.Success, CYROTOPacket.GetResultCode(ServiceControllerTests.Send(pipe, monitor.GetBytes())));
                    Assert.Equal(ResultCode.Success, CYROTOPacket.GetResultCode(ServiceControllerTests.Send(pipe, new BelneVoAskForStopMonitorRequestPkt().GetBytes())));
                    // Monitor, stop, then monitor again: the host must take a second monitor
                    // request after a stop.
                    Assert.Equal(ResultCode.Success, CYROTOPacket.GetResultCode(ServiceControllerTests.Send(pipe, monitor.GetBytes())));
                    // One TCP send of 5 bytes from the sleep process, which should give exactly
                    // one record.
                    File.AppendAllText(eventsFile, string.Format("10 {0} 1.2.3.4 80 5\n", game.Id));
                    int records = 0;
                    // Polls at most 100 times 100 ms, about 10 seconds.
                    for (int i = 0; i < 100 && records == 0; i++)
                    {
                        Thread.Sleep(100);
                        records = ServiceControllerTests.AskForAllData(pipe).PacketList.Count;
                    }
                    Assert.Equal(1, records);
                }

                // The line ends the host's ReadLine, which leads to StopService and the end of the
                // process.
                host.StandardInput.WriteLine();
                Assert.True(host.WaitForExit(10000));
                Assert.Equal(0, host.ExitCode);
                game.Kill();
            }
            File.Delete(eventsFile);
        }

        [Fact]
        public void Host_StopsCleanlyRightAfterItsFirstMonitorReply()
        {
            using (var host = StartHost("BelneVoProgramQuickStopPipe"))
            {
                using (var pipe = ServiceControllerTests.Connect("BelneVoProgramQuickStopPipe"))
                {
                    var monitor = new BelneVoAskForMonitorGameRequestPkt(new[] { "game.exe" });
                    Assert.Equal(ResultCode.Success, CYROTOPacket.GetResultCode(ServiceControllerTests.Send(pipe, monitor.GetBytes())));
                    // The stop line is sent right after the first monitor reply, while the client
                    // pipe is still open.
                    host.StandardInput.WriteLine();
                }

                Assert.True(host.WaitForExit(10000));
                Assert.Equal(0, host.ExitCode);
            }
        }

        [Fact]
        public void Host_StopsCleanlyRightAfterAClientConnects()
        {
            using (var host = StartHost("BelneVoProgramConnectStopPipe"))
            {
                // A client connects and goes away without sending any request.
                ServiceControllerTests.Connect("BelneVoProgramConnectStopPipe").Dispose();
                host.StandardInput.WriteLine();

                Assert.True(host.WaitForExit(10000));
                Assert.Equal(0, host.ExitCode);
            }
        }
    }
}
