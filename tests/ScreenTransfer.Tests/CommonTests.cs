using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ScreenTransfer.Tests
{
    public class CommonTests
    {
        static int FreePort()
        {
            using (UdpClient probe = new UdpClient(0))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }

        [Fact]
        public void ClientsExchangeADatagramOnTheDataAndTheControlPort()
        {
            Common.Port = FreePort();
            Common.ControlPort = FreePort();
            foreach (bool control in new[] { false, true })
            {
                using (UdpClient receiver = Common.GetUdpClient(null, true, false, control))
                using (UdpClient sender = Common.GetUdpClient(null, false, false, control))
                {
                    receiver.Client.ReceiveTimeout = 5000;
                    byte[] sent = Encoding.ASCII.GetBytes(control ? "control" : "data");
                    sender.Send(sent, sent.Length, "127.0.0.1", control ? Common.ControlPort : Common.Port);
                    IPEndPoint from = null;
                    Assert.Equal(sent, receiver.Receive(ref from));
                }
            }
        }

        [Fact]
        public void ParityAndPacketsPerEncodingAreClamped()
        {
            Common.MaxPacketsPerEncoding = 1000;
            Assert.Equal(128, Common.MaxPacketsPerEncoding);
            Common.MaxPacketsPerEncoding = 1;
            Assert.Equal(4, Common.MaxPacketsPerEncoding);
            Common.Parity = -1;
            Assert.Equal(0, Common.Parity);
            // With 4 packets up to 252 of 256 may be parity, with 128 only half.
            Common.Parity = 1;
            Assert.Equal(252 / 256d, Common.Parity);
            Common.MaxPacketsPerEncoding = 128;
            Assert.Equal(0.5, Common.Parity);
        }

        [Fact]
        public void ReadPropertyFindsAPropertyOrReportsItMissing()
        {
            Dictionary<short, string> properties = new Dictionary<short, string> { { (short)Common.Properties.Parity, "0.25" } };
            string value = "unchanged";
            Assert.False(Common.ReadProperty(properties, (short)Common.Properties.BlockSize, ref value));
            Assert.Equal("unchanged", value);
            Assert.True(Common.ReadProperty(properties, (short)Common.Properties.Parity, ref value));
            Assert.Equal("0.25", value);
        }
    }
}
