using System;
using System.IO.Pipes;

namespace BelneVo.Service.PacketBase
{
    /// <summary>
    /// Per-pipe read state; either ClientStream or ServerStream is set depending on which side
    /// reads.
    /// </summary>
    public class StateObject 
    {
        public StateObject ()
        {
            BufferData = new byte[PacketConstants.PACKAGE_DEFAULT_BUFFER_SIZE];
        }

        public byte[] BufferData { get; set; }

        public CYROTOPacket Packet { get; set; }

        public NamedPipeClientStream ClientStream { get; set; }

        public int EndReadReturnValue { get; set; }

        /// <summary>
        /// Bytes of BufferData received so far for the request being read.
        /// </summary>
        public int ReceivedLength { get; set; }

        public NamedPipeServerStream ServerStream { get; set; }

        /// <summary>
        /// Zeroes the buffer in place so leftover bytes from a longer read are not taken as part of
        /// the next one, and starts the next request at its start.
        /// </summary>
        public void ResetBuffer()
        {
            Array.Clear(BufferData, 0, BufferData.Length);
            ReceivedLength = 0;
        }
    }
}
