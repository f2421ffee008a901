using System;
using System.Net;
using System.Runtime.InteropServices;

namespace CYROTO.Services.EventTraceWindows
{
    /// <summary>
    /// One IPv4 event of the kernel network provider, decoded by property name into the connection
    /// it is about. A send or receive carries its size in BytesSent or BytesReceived; a disconnect
    /// sets IsClosed.
    /// </summary>
    public class NetworkInformation : NetworkConnection
    {
        private const uint EVENT_ID_TCP_DATA_SENT = 10;
        private const uint EVENT_ID_TCP_DATA_RECEIVED = 11;
        private const uint EVENT_ID_TCP_CONNECT = 12;
        private const uint EVENT_ID_TCP_DISCONNECT = 13;
        private const uint EVENT_ID_UDP_DATA_SENT = 42;
        private const uint EVENT_ID_UDP_DATA_RECEIVED = 43;

        /// <summary>
        /// Returns false for an event id that is not an IPv4 TCP or UDP event, and when a property
        /// can't be read.
        /// </summary>
        public bool LoadDataFromEventRecord(IntPtr pEventRecord, uint eventId)
        {
            switch (eventId)
            {
                case EVENT_ID_TCP_DATA_SENT:
                case EVENT_ID_TCP_DATA_RECEIVED:
                case EVENT_ID_TCP_CONNECT:
                case EVENT_ID_TCP_DISCONNECT:
                case EVENT_ID_UDP_DATA_SENT:
                case EVENT_ID_UDP_DATA_RECEIVED:
                    break;
                default:
                    return false;
            }

            byte[] pid = GetProperty(pEventRecord, "PID", 4);
            byte[] size = GetProperty(pEventRecord, "size", 4);
            byte[] daddr = GetProperty(pEventRecord, "daddr", 4);
            byte[] dport = GetProperty(pEventRecord, "dport", 2);
            if (pid == null || size == null || daddr == null || dport == null)
            {
                return false;
            }

            ProcessId = BitConverter.ToUInt32(pid, 0);
            TargetIp = new IPAddress(daddr);
            // The port arrives in network byte order.
            Port = (UInt16)((dport[0] << 8) | dport[1]);
            IsUDP = eventId == EVENT_ID_UDP_DATA_SENT || eventId == EVENT_ID_UDP_DATA_RECEIVED;
            IsClosed = eventId == EVENT_ID_TCP_DISCONNECT;

            if (eventId == EVENT_ID_TCP_DATA_SENT || eventId == EVENT_ID_UDP_DATA_SENT)
            {
                BytesSent = BitConverter.ToUInt32(size, 0);
            }
            else if (eventId == EVENT_ID_TCP_DATA_RECEIVED || eventId == EVENT_ID_UDP_DATA_RECEIVED)
            {
                BytesReceived = BitConverter.ToUInt32(size, 0);
            }

            return true;
        }

        /// <summary>
        /// The four address bytes in order, read as a machine-order uint, so new IPAddress(value)
        /// gives the same address back.
        /// </summary>
        public static uint IpToUint(IPAddress ipAddress)
        {
            return BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0);
        }

        private static byte[] GetProperty(IntPtr pEventRecord, string name, int size)
        {
            var pData = Marshal.AllocHGlobal(size);
            try
            {
                if (ETWNativeMethods.GetPropertyValue(pEventRecord, pData, size, name) != ETWNativeMethods.ERROR_SUCCESS)
                {
                    return null;
                }

                var data = new byte[size];
                Marshal.Copy(pData, data, 0, size);
                return data;
            }
            finally
            {
                ETWNativeMethods.FreeHGlobal(pData);
            }
        }
    }
}
