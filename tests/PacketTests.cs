/*
 * Round-trip tests for the packets: each one is serialized with GetBytes and parsed back, and its
 * command, packet type, sequence and contents are checked. Bad framing has to make Parse throw.
 */
using System;
using System.Collections.Generic;
using BelneVo.Service.Client.Packet;
using BelneVo.Service.PacketBase;
using Xunit;

// The event-tracing stand-in keeps one session name for the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelneVo.Service.Tests
{
    public class PacketTests
    {
        [Fact]
        public void EmptyRequestPackets_ParseBackWithTheirCommand()
        {
            // Maps each request that has no body to the command it should carry.
            var requests = new Dictionary<CYROTOPacket, CommandId>
            {
                { new BelneVoConnectRequestPkt(), CommandId.ClientConnectRequest },
                { new BelneVoDisconnectRequestPkt(), CommandId.ClientDisconnectRequest },
                { new BelneVoAskForStopMonitorRequestPkt(), CommandId.ClientAskForStopMonitorRequest },
                { new BelneVoAskForAllDataRequestPkt(), CommandId.ClientAskForAllDataRequest },
            };

            foreach (var request in requests)
            {
                byte[] bytes = request.Key.GetBytes();
                // Parsed with the base packet type, so the command comes from the bytes
                // themselves.
                var parsed = new CYROTOPacket();
                parsed.Parse(bytes);

                // A request with no body is the header length plus one byte.
                Assert.Equal(PacketConstants.PACKAGE_LENGTH_HEADER + 1, bytes.Length);
                Assert.Equal(request.Value, parsed.GetMainCommand());
                Assert.Equal(PacketType.Request, parsed.GetPacketType());
                Assert.Equal(request.Key.GetPacketSequence(), parsed.GetPacketSequence());
            }
        }

        [Fact]
        public void AskForMonitorGameRequest_CarriesSeveralNames()
        {
            var request = new BelneVoAskForMonitorGameRequestPkt(new[] { "a.exe", "bb.exe", "game" });
            byte[] bytes = request.GetBytes();

            var parsed = new BelneVoAskForMonitorGameRequestPkt();
            parsed.Parse(bytes);

            // 15 is the name lengths 5 + 6 + 4, plus two bytes for each of the three names, two
            // more bytes and one byte after the header.
            Assert.Equal(PacketConstants.PACKAGE_LENGTH_HEADER + 2 + 3 * 2 + 15 + 1, bytes.Length);
            Assert.Equal(new[] { "a.exe", "bb.exe", "game" }, parsed.ProcessName);
            Assert.Equal(CommandId.ClientAskForMonitorGameRequest, parsed.GetMainCommand());
        }

        [Fact]
        public void SendAllDataResponse_CarriesSeveralRecords()
        {
            // Arguments are port, address, IsUDP, IsClosed, bytes sent and bytes received;
            // uint.MaxValue checks the full range of a byte count.
            var records = new List<BelneVoTargetData>
            {
                new BelneVoTargetData(443, 0x0A0B0C0D, false, true, 1200, 800),
                new BelneVoTargetData(53, 0x08080808, true, false, 60, 90),
                new BelneVoTargetData(27015, 0x01020304, true, true, uint.MaxValue, 0),
            };
            byte[] bytes = new BelneVoSendAllDataResponsePkt(1234, ResultCode.Success, records).GetBytes();

            var parsed = new BelneVoSendAllDataResponsePkt();
            parsed.Parse(bytes);

            Assert.Equal(PacketType.Response, parsed.GetPacketType());
            // The response reports the ServiceSendAllDataRequest command.
            Assert.Equal(CommandId.ServiceSendAllDataRequest, parsed.GetMainCommand());
            Assert.Equal(ResultCode.Success, parsed.GetResultCode());
            Assert.Equal(1234, parsed.GetPacketSequence());
            Assert.Equal(3, parsed.PacketList.Count);
            for (int i = 0; i < records.Count; i++)
            {
                // Records are compared through their serialized bytes.
                Assert.Equal(records[i].GetBytes(), parsed.PacketList[i].GetBytes());
            }
            Assert.True(parsed.PacketList[0].IsClosed);
            Assert.True(parsed.PacketList[1].IsUDP);
        }

        [Fact]
        public void Parse_RejectsBadFraming()
        {
            // A connect request with a three-byte body, cut short by one byte below, so its length
            // field no longer matches the bytes given.
            var longer = new BelneVoConnectRequestPkt { Body = new byte[] { 1, 2, 3 } }.GetBytes();
            byte[] lengthDisagrees = new byte[longer.Length - 1];
            Array.Copy(longer, lengthDisagrees, lengthDisagrees.Length);
            // Assert.Throws matches only the exact type, so Parse must throw System.Exception
            // itself and not a derived type.
            Assert.Throws<Exception>(() => new CYROTOPacket().Parse(lengthDisagrees));

            byte[] wrongHead = new BelneVoConnectRequestPkt().GetBytes();
            // Writing the tail constant into the first byte must make the header check fail.
            wrongHead[0] = PacketConstants.PACKAGE_CONST_TAIL;
            Assert.Throws<Exception>(() => new PacketHeader().Parse(wrongHead));
        }
    }
}
