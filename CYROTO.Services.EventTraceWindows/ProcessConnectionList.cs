using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CYROTO.Services.EventTraceWindows
{
    /// <summary>
    /// The connections of each process: one NetworkConnection per remote endpoint and protocol,
    /// adding up the bytes of every event for it.
    /// </summary>
    public class ProcessConnectionList : IDisposable
    {
        private Dictionary<uint, List<NetworkConnection>> m_connectionsByProcessId;
        private bool m_isSynchronized;
        private Object m_lockObject;

        /// <summary>
        /// isSynchronized makes every call take a lock, for when the trace callback writes while
        /// other threads read.
        /// </summary>
        public ProcessConnectionList(bool isSynchronized)
        {
            m_connectionsByProcessId = new Dictionary<uint, List<NetworkConnection>>();
            m_isSynchronized = isSynchronized;
            m_lockObject = new Object();
        }

        public void AddNetworkConnection(NetworkInformation networkInformation)
        {
            bool lockTaken = false;
            try
            {
                if (m_isSynchronized)
                {
                    Monitor.Enter(m_lockObject, ref lockTaken);
                }

                List<NetworkConnection> connections;
                if (!m_connectionsByProcessId.TryGetValue(networkInformation.ProcessId, out connections))
                {
                    connections = new List<NetworkConnection>();
                    m_connectionsByProcessId.Add(networkInformation.ProcessId, connections);
                }

                var connection = connections.FirstOrDefault(c => c.TargetIp.Equals(networkInformation.TargetIp) && c.Port == networkInformation.Port && c.IsUDP == networkInformation.IsUDP);
                if (connection == null)
                {
                    connection = new NetworkConnection
                    {
                        ProcessId = networkInformation.ProcessId,
                        TargetIp = networkInformation.TargetIp,
                        Port = networkInformation.Port,
                        IsUDP = networkInformation.IsUDP
                    };
                    connections.Add(connection);
                }

                connection.ProcessName = networkInformation.ProcessName;
                // The latest event decides: a disconnect closes it, any later traffic reopens it.
                connection.IsClosed = networkInformation.IsClosed;
                if (networkInformation.BytesSent > 0)
                {
                    connection.BytesSent += networkInformation.BytesSent;
                }
                if (networkInformation.BytesReceived > 0)
                {
                    connection.BytesReceived += networkInformation.BytesReceived;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(m_lockObject);
                }
            }
        }

        /// <summary>
        /// Returns a copy of the list, or null when the process has no connection.
        /// </summary>
        public List<NetworkConnection> GetConnections(uint pid)
        {
            bool lockTaken = false;
            try
            {
                if (m_isSynchronized)
                {
                    Monitor.Enter(m_lockObject, ref lockTaken);
                }

                List<NetworkConnection> connections;
                return m_connectionsByProcessId.TryGetValue(pid, out connections) ? new List<NetworkConnection>(connections) : null;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(m_lockObject);
                }
            }
        }

        public void Dispose()
        {
            m_connectionsByProcessId.Clear();
        }
    }
}
