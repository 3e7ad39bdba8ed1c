/*
 * Tests WifiServer's watch link over loopback, along with the protocol helpers. The server answers
 * UDP discovery with its TCP port and greets a TCP client after its hello line. It feeds
 * line-based JSON readings into a shared VitalsState and resets the device part of that state when
 * the client leaves. Each test takes free ports and disposes the server in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FenvaRia.ApexWatch.Connections;
using FenvaRia.ApexWatch.Core;
using Xunit;

namespace ApexWatch.Tests
{
    public class VitalsTests
    {
        [Fact]
        public void Discovery_AnswersWithTcpPort()
        {
            // Two separate free ports, so the reply's Port matches only if the server reports its
            // TCP port.
            int tcp = FreeTcpPort(), udp = FreeUdpPort();
            var server = new WifiServer(new VitalsState(), tcp, udp);
            try
            {
                server.Start();
                using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    client.Client.ReceiveTimeout = 5000;
                    byte[] ask = Encoding.UTF8.GetBytes(WvProtocol.DiscoverMessage());
                    client.Send(ask, ask.Length, new IPEndPoint(IPAddress.Loopback, udp));
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    // Receive fills the ref endpoint with the sender's address. The 5 s receive
                    // timeout turns a missing reply into an exception instead of a hang.
                    WvMessage reply = WvProtocol.Parse(Encoding.UTF8.GetString(client.Receive(ref from)));
                    Assert.Equal(WvProtocol.Receiver, reply.Type);
                    Assert.Equal(tcp, reply.Port);
                    Assert.Equal(Environment.MachineName, reply.Name);
                }
            }
            finally { server.Dispose(); }
        }

        [Fact]
        public void Watch_ReportsReadings_SkipsBadLine_AndDropsOnClose()
        {
            var state = new VitalsState();
            int tcp = FreeTcpPort();
            var server = new WifiServer(state, tcp, FreeUdpPort());
            try
            {
                server.Start();
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, tcp);
                    client.ReceiveTimeout = 5000;
                    NetworkStream stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    Send(stream, WvProtocol.HelloMessage("00C0FFEE", "Runner watch"));
                    WvMessage welcome = WvProtocol.Parse(reader.ReadLine());
                    Assert.Equal(WvProtocol.Welcome, welcome.Type);
                    Assert.False(welcome.Licensed);

                    Send(stream, WvProtocol.HeartRateMessage(120));
                    // Neither the non-JSON line nor the hr message with a string bpm changes the
                    // readings or ends the connection.
                    Send(stream, "this is not json");
                    Send(stream, "{\"type\":\"hr\",\"bpm\":\"fast\"}");
                    Send(stream, WvProtocol.HeartRateMessage(130));
                    Send(stream, WvProtocol.BatteryMessage(80));
                    // Battery is sent last, and the checks below rely on the earlier readings
                    // being applied by the time it shows.
                    WaitFor(() => state.Current.Battery == 80);

                    VitalsSnapshot s = state.Current;
                    Assert.True(s.Connected);
                    Assert.Equal("00C0FFEE", s.DeviceKey);
                    Assert.Equal("Runner watch", s.DeviceName);
                    Assert.Equal(130, s.ValidHeartRate(DateTime.UtcNow));
                    Assert.Equal(120, s.SessionMin);
                    Assert.Equal(130, s.SessionMax);
                    // Only 120 and 130 count, so the average is 125.0.
                    Assert.Equal(125.0, s.SessionAvg);
                }
                // The client is closed: the server drops the watch and says it waits on its port
                // (checked by the port, as another test may switch the language meanwhile).
                WaitFor(() => !state.Current.Connected);
                Assert.Contains(tcp.ToString(), state.Current.StatusText);
                // Battery returns to -1 once the watch is gone, while the session maximum of 130
                // stays.
                Assert.Equal(-1, state.Current.Battery);
                Assert.Equal(130, state.Current.SessionMax);
            }
            finally { server.Dispose(); }
            // Dispose has released the port.
            var again = new TcpListener(IPAddress.Any, tcp);
            // If the port were still held, Start would throw a SocketException and fail the test.
            again.Start();
            again.Stop();
        }

        [Fact]
        public void ValidHeartRate_IsZeroWhenStaleOrDisconnected()
        {
            var state = new VitalsState();
            state.SetConnected("00C0FFEE", "Watch", "");
            state.AddHeartRate(142);
            DateTime now = DateTime.UtcNow;
            Assert.Equal(142, state.Current.ValidHeartRate(now));
            // Six seconds after the last reading, the value counts as stale and gives 0.
            Assert.Equal(0, state.Current.ValidHeartRate(now.AddSeconds(6)));
            state.ResetDevice("off");
            Assert.Equal(0, state.Current.ValidHeartRate(now));
            state.ResetSession();
            Assert.Equal(0, state.Current.SessionMax);
        }

        [Fact]
        public void Zone_IsZeroBelowZoneOne_ThenCountsFromItsMinimum()
        {
            var zones = new System.Collections.Generic.List<HeartRateZoneSetting>();
            foreach (int min in new[] { 95, 114, 133, 152, 171 })
                zones.Add(new HeartRateZoneSetting { MinBpm = min });
            // With minimums 95, 114, 133, 152 and 171: 60 is below zone 1; 95 falls in zone 1
            // because minimums are inclusive; 120 lies between 114 and 133, giving zone 2; 200
            // stays in the top zone, 5.
            Assert.Equal(0, HeartRateZones.Compute(zones, 60));
            Assert.Equal(1, HeartRateZones.Compute(zones, 95));
            Assert.Equal(2, HeartRateZones.Compute(zones, 120));
            Assert.Equal(5, HeartRateZones.Compute(zones, 200));
        }

        [Fact]
        public void HeartRateMeasurement_ReadsUint8AndUint16_RejectsShort()
        {
            int bpm;
            // Bit 0 of the first byte is the Bluetooth Heart Rate Measurement format flag. When
            // clear, one value byte follows; when set, a little-endian two-byte value follows, so
            // 0x2C, 0x01 is 0x012C = 300.
            Assert.True(WvProtocol.TryParseHeartRate(new byte[] { 0x00, 72 }, out bpm));
            Assert.Equal(72, bpm);
            Assert.True(WvProtocol.TryParseHeartRate(new byte[] { 0x01, 0x2C, 0x01 }, out bpm));
            Assert.Equal(300, bpm);
            // A set flag with only one value byte, or a flag byte alone, is too short and gives
            // false.
            Assert.False(WvProtocol.TryParseHeartRate(new byte[] { 0x01, 0x2C }, out bpm));
            Assert.False(WvProtocol.TryParseHeartRate(new byte[] { 0x00 }, out bpm));
        }

        [Fact]
        public void WatchId_ComesOnlyFromApexManufacturerData()
        {
            byte[] data = { 0xEE, 0xFF, 0xC0, 0x00, 0x01 };
            // With company ID 0xFFFF, the expected ID is the first four data bytes read least
            // significant first. Another company ID, or the three-byte array, gives 0.
            Assert.Equal(0x00C0FFEEu, WvProtocol.WatchIdFromManufacturerData(0xFFFF, data));
            Assert.Equal(0u, WvProtocol.WatchIdFromManufacturerData(0x004C, data));
            Assert.Equal(0u, WvProtocol.WatchIdFromManufacturerData(0xFFFF, new byte[] { 1, 2, 3 }));
        }

        private static void Send(NetworkStream stream, string line)
        {
            byte[] b = Encoding.UTF8.GetBytes(line + "\n");
            stream.Write(b, 0, b.Length);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for up to 5 s, then asserts once more so that a timeout fails the
            // test.
            DateTime end = DateTime.UtcNow.AddSeconds(5);
            while (!condition() && DateTime.UtcNow < end) Thread.Sleep(20);
            Assert.True(condition());
        }

        private static int FreeTcpPort()
        {
            // Binding to port 0 lets the OS choose a free port, which is read back before the
            // listener stops.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static int FreeUdpPort()
        {
            using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }
    }
}
