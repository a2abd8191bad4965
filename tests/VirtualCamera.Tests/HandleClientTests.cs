using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VirtualCamera.ViewModels;
using Xunit;

namespace VirtualCamera.Tests
{
    /// <summary>
    /// The camera-control commands, through HandleClient over a loopback connection as ListenToConnection hands it one,
    /// with the ViscaLib stand-in as the camera.
    /// </summary>
    public class HandleClientTests
    {
        /// <summary>
        /// Connects a client that sends the command, and lets HandleClient take it.
        /// </summary>
        private static TcpClient Communicate(string command)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            var handleClient = new HandleClient(listener.AcceptTcpClient());
            listener.Stop();

            var bytes = Encoding.UTF8.GetBytes(command);
            client.GetStream().Write(bytes, 0, bytes.Length);
            handleClient.Communicate();
            return client;
        }

        private static string Ask(string command)
        {
            using (var client = Communicate(command))
            {
                return new StreamReader(client.GetStream()).ReadToEnd();
            }
        }

        [Fact]
        public void Command_ReachesTheCameraOnSendCommand_AndIsAnswered()
        {
            Assert.Equal("AAA", Ask("zoom_5"));
            Assert.Equal("", Ask("zoom"));

            new HandleClient(null).SendCommand();
            Assert.Equal("5", Ask("zoom"));
        }

        [Fact]
        public void MalformedCommand_ReachesNoCamera()
        {
            Communicate("pan_1_2").Dispose();

            new HandleClient(null).SendCommand();
            Assert.Equal("", Ask("pan"));
        }
    }
}
