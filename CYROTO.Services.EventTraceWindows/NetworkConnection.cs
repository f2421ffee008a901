/*
 * Models one connection of a process to a remote address and port, with running byte counters.
 * Setting BytesSent or BytesReceived also stamps LastSent or LastReceived with the local time, so
 * those timestamps record the last assignment.
 */
using System;
using System.Net;

namespace CYROTO.Services.EventTraceWindows
{
    public class NetworkConnection
    {
        private UInt32 m_bytesSent;
        private UInt32 m_bytesReceived;

        public UInt32 ProcessId { get; set; }

        public string ProcessName { get; set; }

        public IPAddress TargetIp { get; set; }

        public UInt16 Port { get; set; }

        public Boolean IsUDP { get; set; }

        public Boolean IsClosed { get; set; }

        public DateTime LastSent { get; private set; }

        public DateTime LastReceived { get; private set; }

        /// <summary>
        /// Every assignment moves LastSent, even one that leaves the count unchanged.
        /// </summary>
        public UInt32 BytesSent
        {
            get
            {
                return m_bytesSent;
            }
            set
            {
                m_bytesSent = value;
                this.LastSent = DateTime.Now;
            }
        }

        public UInt32 BytesReceived
        {
            get
            {
                return m_bytesReceived;
            }
            set
            {
                m_bytesReceived = value;
                this.LastReceived = DateTime.Now;
            }
        }

        /// <summary>
        /// The byte counts are labelled with the backing field names rather than the property
        /// names.
        /// </summary>
        public override string ToString()
        {
            return string.Format("ProcessId: {0}, ProcessName: {1}, TargetIp: {2}, Port: {3}, IsUDP: {4}, m_bytesSent: {5}, m_bytesReceived: {6}, IsClosed: {7}", ProcessId, ProcessName, TargetIp, Port, IsUDP, m_bytesSent, m_bytesReceived, IsClosed);
        }
    }
}
