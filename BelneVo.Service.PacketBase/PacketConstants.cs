namespace BelneVo.Service.PacketBase
{
    /// <summary>
    /// Header layout: head marker, type byte, command int, body length ushort, result int, sequence
    /// int; a tail byte follows the body.
    /// </summary>
    public class PacketConstants
    {
        #region Constant
        public const int PACKAGE_DEFAULT_BUFFER_SIZE = 1024;
        public const byte PACKAGE_CONST_NULL_VALUE = 0;

        public const byte PACKAGE_CONST_HEAD = 1;
        public const byte PACKAGE_CONST_TAIL = 2;

        public const int INDEX_PACKAGE_TYPE = 1;        // request, response || 1 byte
        public const int INDEX_PACKAGE_COMMAND_ID = 2;      // LOGIN, LOGOUT, CONNECT_SERVICE, || 4 byte

        /// <summary>
        /// The length field counts only the body, so a whole packet is 16 + length + 1 bytes.
        /// </summary>
        public const int INDEX_PACKAGE_LENGTH = 6;  //  2 byte
        public const int INDEX_PACKAGE_RESULT = 8;  //  4 byte
        public const int INDEX_PACKAGE_SEQUENCE = 12;  //  4 byte
        public const int PACKAGE_LENGTH_HEADER = 16;   //header total: 16 byte
        //[NOTES]
        //header.length = packet.length - header.length - 1 byte. stand for packet.tail
        #endregion
    }

}
