/*
 * Turns a list of per-connection records into a response packet and reads them back. The body
 * holds a two-byte record count followed by fixed 16-byte records, and BelneVoTargetData encodes
 * and decodes each record, so the body length follows from the count alone. GetBytes fills Body
 * before returning base.GetBytes, and Parse decodes Body after base.Parse has run. Numbers go
 * through BitConverter, so their byte order is that of the running machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelneVo.Service.PacketBase;
namespace BelneVo.Service.Client.Packet
{
    public class BelneVoSendAllDataResponsePkt : CYROTOPacket 
    {
        public List<BelneVoTargetData> PacketList { get; set; }

         /// <summary>
         /// A default instance starts with an empty list, sequence 0 and result InvalidPacketData,
         /// ready for Parse to fill.
         /// </summary>
         public BelneVoSendAllDataResponsePkt() :
            this(0,
                 ResultCode.InvalidPacketData,
                 new List<BelneVoTargetData>()){}

        public BelneVoSendAllDataResponsePkt(
            int sequence, ResultCode resultCode, List<BelneVoTargetData> listPacket):
            base(PacketType.Response,
                 CommandId.ServiceSendAllDataRequest,
                 sequence,
                 resultCode)
         {
             // The caller's list is stored by reference, not copied, so later changes to that list
             // show up in this packet.
             PacketList = listPacket;
         }

         public override void Parse(byte[ ] arrayOfBytes)
         {
             base.Parse(arrayOfBytes);
             int startPos = 0;
             ushort count = BitConverter.ToUInt16(Body, startPos);
             startPos += 2;

             // Parsed records are appended to PacketList, so any entries already there stay ahead
             // of them.
             for (int i = 0; i < count; i++) {
                 byte[ ] buf = new byte[BelneVoTargetData.GAME_SERVER_IP_DATA_SIZE];
                 Array.Copy(Body, startPos, buf, 0, BelneVoTargetData.GAME_SERVER_IP_DATA_SIZE);
                 BelneVoTargetData targetData = new BelneVoTargetData();
                 targetData.Parse(buf);
                 startPos += BelneVoTargetData.GAME_SERVER_IP_DATA_SIZE;
                 PacketList.Add(targetData);
             }
         }

         public override byte[ ] GetBytes()
         {
             ushort size = (ushort)(PacketList == null ? 0 : PacketList.Count);
             // Three records give 2 + 16 * 3 = 50 body bytes; a null list is written as a zero
             // count.
             Body = new byte[2 + BelneVoTargetData.GAME_SERVER_IP_DATA_SIZE * size];
             int index = 0;
             Array.Copy(BitConverter.GetBytes(size), 0, Body, index, 2);
             index += 2;
             for (int i = 0; i < size; i++) {
                 Array.Copy(PacketList[i].GetBytes(), 0, Body, index, BelneVoTargetData.GAME_SERVER_IP_DATA_SIZE);
                 index+=BelneVoTargetData.GAME_SERVER_IP_DATA_SIZE;
             }
             return base.GetBytes();
         }

         public override string ToString()
         {
             // A null or empty list prints "Empty"; otherwise each record's ToString goes on its
             // own line.
             return string.Format("Header:{0}. Body:\r\n{1}",
                 Header,
                  ((PacketList == null) ? "Empty" :
                    ((PacketList.Count < 1) ? "Empty":
                    PacketList.
                         Aggregate(new StringBuilder(), (sb, x) => sb.Append(x).AppendLine()).ToString())));
         }
    }

    public class BelneVoTargetData {

        /// <summary>
        /// Wire size of one record: 2 (port) + 4 (IP) + 1 (UDP flag) + 1 (closed flag) + 4 (bytes
        /// sent) + 4 (bytes received) = 16.
        /// </summary>
        public const int GAME_SERVER_IP_DATA_SIZE = 16;

        public bool IsClosed { get; set; }

        public ushort Port { get; set; }

        public uint TargetIp { get; set; }

        public bool IsUDP { get; set; }

        public uint BytesSent{ get; set; }
        public uint BytesReceived { get; set; }

        /// <summary>
        /// Holds the 16 bytes last parsed or produced; Parse and GetBytes each replace it with a
        /// new array.
        /// </summary>
        public byte[ ] Body { get; set; }

        public BelneVoTargetData() : this(0, 0, false, false, 0, 0) { }

        public BelneVoTargetData(ushort port, uint targetIp, bool isUDP, bool isClosed, uint bytesSent, uint bytesReceived) {
            Port = port;
            TargetIp = targetIp;
            IsUDP = isUDP;
            IsClosed = isClosed;
            BytesSent=bytesSent;
            BytesReceived = bytesReceived;
        }

        public void Parse(byte[ ] arrayOfBytes)
        {
            Body = new byte[GAME_SERVER_IP_DATA_SIZE];
            Array.Copy(arrayOfBytes, 0, Body, 0, GAME_SERVER_IP_DATA_SIZE);
            int startPos = 0;
            Port = BitConverter.ToUInt16(Body, startPos);
            startPos += 2;
            TargetIp = BitConverter.ToUInt32(Body, startPos);
            startPos += 4;
            // BitConverter.ToBoolean treats any nonzero byte as true; GetBytes writes 1 or 0.
            IsUDP = BitConverter.ToBoolean(Body, startPos++);
            IsClosed = BitConverter.ToBoolean(Body, startPos++);

            BytesSent = BitConverter.ToUInt32(Body, startPos);
            startPos += 4;

            BytesReceived = BitConverter.ToUInt32(Body, startPos);
            startPos += 4;
        }

        /// <summary>
        /// Writes the fields in the same order and widths that Parse reads them, so a record
        /// round-trips exactly.
        /// </summary>
        public byte[ ] GetBytes()
        {
            Body = new byte[GAME_SERVER_IP_DATA_SIZE];
            int index = 0;
            Array.Copy(BitConverter.GetBytes(Port), 0, Body, index, 2);
            index += 2;
            Array.Copy(BitConverter.GetBytes(TargetIp), 0, Body, index, 4);
            index += 4;
            Array.Copy(BitConverter.GetBytes(IsUDP), 0, Body, index, 1);
            index += 1;
            Array.Copy(BitConverter.GetBytes(IsClosed), 0, Body, index, 1);
            index += 1;

            Array.Copy(BitConverter.GetBytes(BytesSent), 0, Body, index, 4);
            index += 4;

            Array.Copy(BitConverter.GetBytes(BytesReceived), 0, Body, index, 4);
            index += 4;
            return Body;
        }

        public override string ToString()
        {
            // Port is left out of this text.
            return string.Format("TargetIp:{0}, BytesSent:{1}, ByteReceived:{2}, IsUDP:{3}. IsClosing:{4}",
                 TargetIp, BytesSent, BytesReceived, IsUDP, IsClosed);
        }
    }
}
