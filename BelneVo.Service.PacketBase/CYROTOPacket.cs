/*
 * Frames a packet for the wire as a 16-byte header, then the body bytes, then one tail byte, and
 * reads such a frame back. GetBytes sets the header's body length from Body before serializing, so
 * that value is only current after a GetBytes call. Parse fills the header first, then checks the
 * total length against it and copies out the body. The static getters read single header fields
 * straight from raw bytes without parsing, so a caller can inspect a frame's type, command or
 * sequence before building a packet.
 */
using System;
using System.Linq;
using System.Text;

namespace BelneVo.Service.PacketBase
{
    public class CYROTOPacket
    {
        #region Properties
        public PacketHeader Header { get; set; }
        public byte[] Body { get; set; }

        /// <summary>
        /// Not part of the frame: neither GetBytes nor Parse reads or writes it.
        /// </summary>
        public bool IsRequireResponse { get; set; }
        #endregion

        #region Constructor
        public CYROTOPacket() : this(PacketType.Request, CommandId.Void, 0) {
        }

        public CYROTOPacket(PacketType packageType, CommandId commandId, int sequence = 0, ResultCode result = ResultCode.UnknownError) {
            Header = new PacketHeader(packageType, commandId, sequence, result);
        }

        public virtual void Parse(byte[] arrayOfBytes) {
            Header.Parse(arrayOfBytes);
            // A frame with a 5-byte body must be exactly 16 + 5 + 1 = 22 bytes long; any other
            // total throws.
            if((arrayOfBytes.Length - PacketConstants.PACKAGE_LENGTH_HEADER - 1) != Header.BodyLength ) throw new Exception("Invalid package length"); 

            Body = new byte[Header.BodyLength];
            Array.Copy(arrayOfBytes, PacketConstants.PACKAGE_LENGTH_HEADER, Body, 0, Header.BodyLength);
        }

        public virtual byte[] GetBytes() {
            int index = 0;
            // A null Body serializes as a header with length 0, followed directly by the tail
            // byte.
            Header.BodyLength = Body != null ? (ushort)Body.Length : (ushort)0;            

            byte[] arrayOfBytes = new byte[PacketConstants.PACKAGE_LENGTH_HEADER + Header.BodyLength + 1];  // 16(header) + 1

            Array.Copy(Header.GetBytes(), 0, arrayOfBytes, index, PacketConstants.PACKAGE_LENGTH_HEADER);
            index += PacketConstants.PACKAGE_LENGTH_HEADER;

            if (Header.BodyLength > 0) {
                Array.Copy(Body, 0, arrayOfBytes, index, Header.BodyLength);
            }

            index += Header.BodyLength;
            arrayOfBytes[arrayOfBytes.Length - 1] = PacketConstants.PACKAGE_CONST_TAIL;

            return arrayOfBytes;
        }
        #endregion

        #region Public Methods       
        public PacketType GetPacketType() {
            return Header.PacketType;
        }

        /// <summary>
        /// These static readers check neither the head byte nor the array length; the array must
        /// reach each field's offset.
        /// </summary>
        public static PacketType GetPacketType(byte[] byteArray) {
            return (PacketType)byteArray[PacketConstants.INDEX_PACKAGE_TYPE];
        }

        public CommandId GetMainCommand() {
            return Header.CommandId;
        }

        public static CommandId GetMainCommand(byte[] byteArray) {
            return (CommandId)BitConverter.ToInt32(byteArray, PacketConstants.INDEX_PACKAGE_COMMAND_ID);
        }

        public ushort GetBodyLength() {
            return Header.BodyLength;
        }

        public static ushort GetBodyLength(byte[] byteArray) {
            return BitConverter.ToUInt16(byteArray, PacketConstants.INDEX_PACKAGE_LENGTH);
        }

        public ResultCode GetResultCode() {
            return Header.Result;
        }

        public static ResultCode GetResultCode(byte[] byteArray) {
            return (ResultCode)BitConverter.ToInt32(byteArray, PacketConstants.INDEX_PACKAGE_RESULT);
        }

        public int GetPacketSequence() {
            return Header.Sequence;
        }

        public static int GetPacketSequence(byte[] byteArray) {
            return BitConverter.ToInt32(byteArray, PacketConstants.INDEX_PACKAGE_SEQUENCE);
        }

        public override string ToString() {
            const string format = "Header:{0} - Data:[{1}]";
            // GetBytes runs before Format renders the header, so the printed length matches the
            // body; the hex covers the header, body and tail.
            return string.Format(format, Header, GetBytes().Aggregate(new StringBuilder(), (sb, b) => sb.Append(b.ToString("X2"))).ToString());
        }
        #endregion        
    }
}
