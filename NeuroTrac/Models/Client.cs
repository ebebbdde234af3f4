using System.Net.Sockets;

namespace NeuroTrac.Models
{
    /// <summary>A client connected to the server, listed by its remote address.</summary>
    public class Client
    {
        public Client(TcpClient connection)
        {
            Connection = connection;
            Address = connection.Client.RemoteEndPoint.ToString();
        }

        public TcpClient Connection { get; }

        public string Address { get; }

        public override string ToString()
        {
            return Address;
        }
    }
}
