/*
 * Carries a socket alongside an asynchronous socket operation; the parameterless constructor
 * leaves it null until the settable Socket property is assigned.
 */
using System.Net.Sockets;

namespace Velrania.Rendering.Server
{
    internal class AsyncUserToken
    {
        private Socket m_socket;

        public AsyncUserToken()
            : this(null)
        {
        }

        public AsyncUserToken(Socket socket)
        {
            m_socket = socket;
        }

        public Socket Socket
        {
            get { return m_socket; }
            set { m_socket = value; }
        }
    }
}
