/*
 * Wraps one row of the system TCP table, copying its two ports and turning its numeric state into
 * the nested enum; ProcessTCPConnections builds one per row owned by the target process.
 */
using static PInvoke;
namespace ExperimentalPlugin.ProcessTCPConnections.Models
{
    public class TCPConnection
    {
        public TCPConnection(MIB_TCPROW_OWNER_PID connection)
        {
            LocalPort = connection.LocalPort;
            RemotePort = connection.RemotePort;
            State = FromTCPRowState(connection.state);
        }

        public TCPConnectionState State { get; set; }

        public int LocalPort { get; set; }

        public int RemotePort { get; set; }

        private TCPConnectionState FromTCPRowState(uint state)
        {
            try
            {
                return (TCPConnectionState)state;
            }
            catch
            {
                return TCPConnectionState.CLOSED;
            }
        }

        /// <summary>
        /// Numbered from 1 to 12 so a raw state code casts straight across: 2 becomes LISTEN and 5
        /// becomes ESTAB.
        /// </summary>
        public enum TCPConnectionState
        {
            CLOSED = 1,
            LISTEN,
            SYN_SENT,
            SYN_RCVD,
            ESTAB,
            FIN_WAIT1,
            FIN_WAIT2,
            CLOSE_WAIT,
            CLOSING,
            LAST_ACK,
            TIME_WAIT,
            DELETE_TCB
        }
    }
}
