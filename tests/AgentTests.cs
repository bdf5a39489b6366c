/*
 * Checks the CheckTunnelClientConnection command against TCP endpoints on this machine: one hosted
 * in the test by RemotePeer, which must give 0, and one on a port with no listener. A missing
 * configuration is also checked and must give 206.
 */
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using S7O.CommonInterfaces.Tunnel;
using S7O.TunnelBasics.TunnelInterfaces;
using Xunit;

namespace S7O.Tests
{
    public class AgentTests : ManagerTest
    {
        [Fact]
        public void ConnectionToAnsweringServerIsChecked()
        {
            var port = FreePort();
            // ServiceHost accepts a ready-made instance only when the service class uses
            // InstanceContextMode.Single, which RemotePeer declares.
            var peer = new ServiceHost(new RemotePeer());
            peer.AddServiceEndpoint(typeof(ITunnelService), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + port + "/S7Tunnel");
            peer.Open();
            try
            {
                Assert.Equal(0, Execute(Commands.CheckTunnelClientConnection, TcpConfiguration("localhost", port)).Result);
            }
            finally
            {
                peer.Close();
            }
        }

        [Fact]
        public void MissingServerOrConfigurationIsReported()
        {
            Assert.Equal((int)SocketError.ConnectionRefused,
                         Execute(Commands.CheckTunnelClientConnection, TcpConfiguration("localhost", FreePort())).Result);
            Assert.Equal(206, Execute(Commands.CheckTunnelClientConnection, null).Result);
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick a free loopback port. The listener is stopped
            // at once so the test can either host on that port or expect the connection to be
            // refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Stands for the tunnel server on another machine.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class RemotePeer : ITunnelService
        {
            public int CheckConnection()
            {
                return 0;
            }
        }
    }
}
