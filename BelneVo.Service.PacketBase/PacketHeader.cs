/*
 * Holds the five header fields and converts them to and from the fixed 16-byte layout: head
 * marker, type byte, command id, body length, result and sequence, in that order. Multi-byte
 * fields go through BitConverter, so both ends must share its byte order. CYROTOPacket owns one
 * instance, setting BodyLength before it calls GetBytes and calling Parse before it checks the
 * body length.
 */
using System;
using System.Text;

namespace BelneVo.Service.PacketBase
{
    public class PacketHeader
    {        
        #region Properties
        public PacketType PacketType { get; set; }

        public CommandId CommandId { get; set; }
                
        public ushort BodyLength { get; set; }
       
        public ResultCode Result { get; set; }
        
        public int Sequence { get; set; }
        #endregion

        #region Constructors
        public PacketHeader() : this(PacketType.Request, CommandId.Void, 0)
        {
        }

        public PacketHeader(PacketType packageType, CommandId commandId, int sequence = 0, ResultCode result = ResultCode.UnknownError) {
            PacketType = packageType;
            CommandId = commandId;
            Result = result;

            // A sequence of 0 means none was given, so a fresh Random picks one from 100000 to
            // 8999999, since Next excludes its upper bound.
            if (sequence == 0)
            {
                Random random = new Random();
                Sequence = random.Next(100000, 9000000);
            }
            else
            {
                Sequence = sequence;
            }
        }
        #endregion

        #region Public methods
        public void Parse(byte[] arrayOfBytes) {
            int index = 0;

            // Only the first byte is validated; the other fields are cast without range checks, so
            // unknown type or command values pass through.
            if (arrayOfBytes[index] != PacketConstants.PACKAGE_CONST_HEAD) {
                throw new Exception("Invalid package header");
            }

            index++;
            PacketType = (PacketType)arrayOfBytes[index++];
            CommandId = (CommandId)BitConverter.ToInt32(arrayOfBytes, index);
            index += 4;

            // These offsets match PacketConstants: the length is at 6, the result at 8 and the
            // sequence at 12.
            BodyLength = BitConverter.ToUInt16(arrayOfBytes, index);
            index += 2;
            Result = (ResultCode)BitConverter.ToInt32(arrayOfBytes, index);
            index += 4;
            Sequence = BitConverter.ToInt32(arrayOfBytes, index);
        }

        public byte[] GetBytes() {
            byte[] arrayOfBytes = new byte[PacketConstants.PACKAGE_LENGTH_HEADER];

            int index = 0;
            arrayOfBytes[index++] = PacketConstants.PACKAGE_CONST_HEAD;
            arrayOfBytes[index++] = (byte)PacketType;
            Array.Copy(BitConverter.GetBytes((int)CommandId), 0, arrayOfBytes, index, 4);
            index += 4;

            Array.Copy(BitConverter.GetBytes(BodyLength), 0, arrayOfBytes, index, 2);
            index += 2;
            Array.Copy(BitConverter.GetBytes((int)Result), 0, arrayOfBytes, index, 4);
            index += 4;
            Array.Copy(BitConverter.GetBytes(Sequence), 0, arrayOfBytes, index, 4);

            return arrayOfBytes;
        }

        public override string ToString()
        {
            const string format = "Type:{0} - CMD:{1} - Length:{2} - Result:{3} - Sequence:{4}";
            return string.Format(format, PacketType, CommandId, BodyLength, Result, Sequence);
        }
        #endregion
    }
}
