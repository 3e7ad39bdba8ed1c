using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Core.Security;

namespace FenvaRia.ApexWatch.Connections
{
    /// <summary>
    /// The Wi-Fi link: answers the watch's UDP discovery and serves one watch at a time over TCP,
    /// one JSON message per line (<see cref="WvProtocol"/>). A new connection replaces the old one.
    /// </summary>
    public sealed class WifiServer : IVitalsSource
    {
        // The watch sends at least every few seconds; this long without a message means it is gone.
        private const int SilenceMs = 10000;

        private readonly VitalsState _state;
        private readonly int _tcpPort;
        private readonly int _discoveryPort;
        /// <summary>Guards _client and _readerThread, and makes "still the current watch?" and the
        /// state change one step, so a replaced connection never overwrites the new one.</summary>
        private readonly object _sync = new object();
        private TcpListener _listener;
        private UdpClient _udp;
        private TcpClient _client;
        private Thread _acceptThread, _discoveryThread, _readerThread;
        private volatile bool _disposed;

        public WifiServer(VitalsState state, int tcpPort, int discoveryPort)
        {
            _state = state;
            _tcpPort = tcpPort;
            _discoveryPort = discoveryPort;
        }

        public void Start()
        {
            try
            {
                _listener = new TcpListener(IPAddress.Any, _tcpPort);
                _listener.Start();
                _udp = new UdpClient(new IPEndPoint(IPAddress.Any, _discoveryPort));
            }
            catch
            {
                // The caller drops this object without Dispose, so a port that did open is released
                // here and a later retry can bind it again.
                CloseListeners();
                throw;
            }
            // The status is set before the threads run, so it cannot overwrite a quick "connected".
            _state.SetStatus(Loc.F("st_wifi_listening_fmt", _tcpPort, _discoveryPort));
            PluginLog.Info("Wi-Fi: listening on TCP " + _tcpPort + ", discovery on UDP " + _discoveryPort);
            _acceptThread = StartThread(AcceptLoop, "ApexWatch Wi-Fi accept");
            _discoveryThread = StartThread(DiscoveryLoop, "ApexWatch Wi-Fi discovery");
        }

        public void Dispose()
        {
            TcpClient client;
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                client = _client;
                _client = null;
            }
            // Closing the sockets ends the blocking calls of every thread.
            CloseListeners();
            if (client != null) client.Close();
            Join(_acceptThread);
            Join(_discoveryThread);
            // Read after the accept thread has ended, so no new reader can appear behind it.
            Join(_readerThread);
            _state.ResetDevice(Loc.T("st_disconnected"));
        }

        private void DiscoveryLoop()
        {
            // The version is read from this assembly: ApexWatchPlugin.Version would load the WPF types.
            byte[] reply = Encoding.UTF8.GetBytes(WvProtocol.ReceiverMessage(Environment.MachineName, _tcpPort,
                typeof(WifiServer).Assembly.GetName().Version.ToString(3)));
            while (!_disposed)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = _udp.Receive(ref from);
                    // Anything else arriving on the port (other apps' broadcasts) is ignored.
                    var m = WvProtocol.Parse(Encoding.UTF8.GetString(data));
                    if (m != null && m.Type == WvProtocol.Discover)
                        _udp.Send(reply, reply.Length, from);
                }
                catch (ObjectDisposedException) { return; }
                catch (SocketException ex)
                {
                    // Windows reports an earlier reply that found no listener as a reset on the
                    // next Receive; the loop simply goes on.
                    if (!_disposed) PluginLog.Warn("Wi-Fi discovery: " + ex.Message);
                }
            }
        }

        private void AcceptLoop()
        {
            while (!_disposed)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException ex)
                {
                    if (_disposed) return;
                    PluginLog.Warn("Wi-Fi accept: " + ex.Message);
                    continue;
                }
                TcpClient old;
                lock (_sync)
                {
                    if (_disposed) { client.Close(); return; }
                    old = _client;
                    _client = client;
                    _readerThread = StartThread(() => Serve(client), "ApexWatch Wi-Fi watch");
                }
                // Its reader ends and, no longer current, leaves the state to the new watch.
                if (old != null)
                {
                    PluginLog.Info("Wi-Fi: a new connection replaces the previous watch");
                    old.Close();
                }
            }
        }

        private void Serve(TcpClient client)
        {
            bool identified = false, badLogged = false;
            try
            {
                string address = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                client.ReceiveTimeout = SilenceMs;
                NetworkStream stream = client.GetStream();
                var reader = new StreamReader(stream, new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    WvMessage m = WvProtocol.Parse(line);
                    string type = m != null ? m.Type : "";
                    bool current = true;
                    if (type == WvProtocol.Hello)
                    {
                        string name = m.Name.Length > 0 ? m.Name : m.Id;
                        current = Report(client, () => _state.SetConnected(m.Id, m.Name,
                            Loc.F("st_wifi_connected_fmt", name, address)));
                        if (!current) break;
                        identified = true;
                        PluginLog.Info("Wi-Fi: watch " + m.Id + " (" + m.Name + ") connected from " + address);
                        byte[] welcome = Encoding.UTF8.GetBytes(WvProtocol.WelcomeMessage(OfficialApp.ReceiverLicensed()) + "\n");
                        stream.Write(welcome, 0, welcome.Length);
                    }
                    // Readings sent before the hello belong to no watch yet and are skipped.
                    else if (type == WvProtocol.HeartRate)
                    {
                        if (identified) current = Report(client, () => _state.AddHeartRate(m.Bpm));
                    }
                    else if (type == WvProtocol.Battery)
                    {
                        if (identified) current = Report(client, () => _state.SetBattery(m.Level));
                    }
                    else if (type == WvProtocol.Bye)
                    {
                        break;
                    }
                    else if (!badLogged)
                    {
                        // Logged once per connection, so a watch that keeps sending it does not flood the log.
                        badLogged = true;
                        PluginLog.Warn("Wi-Fi: skipped a line that is not a watch message: "
                            + (line.Length > 200 ? line.Substring(0, 200) : line));
                    }
                    if (!current) break;
                }
            }
            catch (IOException ex)
            {
                var se = ex.InnerException as SocketException;
                if (se != null && se.SocketErrorCode == SocketError.TimedOut)
                    PluginLog.Info("Wi-Fi: no message from the watch for " + SilenceMs / 1000 + " s, dropping it");
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
            finally
            {
                client.Close();
                if (Report(client, () => { _client = null; _state.ResetDevice(Loc.F("st_wifi_lost_fmt", _tcpPort)); }))
                    PluginLog.Info("Wi-Fi: watch disconnected");
            }
        }

        /// <summary>Applies a state change only while <paramref name="client"/> is still the watch
        /// being served; false once it has been replaced or the server disposed.</summary>
        private bool Report(TcpClient client, Action change)
        {
            lock (_sync)
            {
                if (_client != client) return false;
                change();
                return true;
            }
        }

        private void CloseListeners()
        {
            if (_listener != null) _listener.Stop();
            if (_udp != null) _udp.Close();
        }

        private static Thread StartThread(ThreadStart body, string name)
        {
            var t = new Thread(body) { IsBackground = true, Name = name };
            t.Start();
            return t;
        }

        private static void Join(Thread t)
        {
            if (t != null) t.Join();
        }
    }
}
