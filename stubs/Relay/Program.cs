// Stand-in for the relay server, written from the plug-in's client code (src/Network): start-up,
// options, the HTTP listener that upgrades to WebSockets, one receive loop per connection and the
// once-a-second tick. Message handling is in Relay.cs, binary envelope handling in ProtoFrames.cs.
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Relay
{
    public static class Program
    {
        // Options: --host H --port P --observer-key K --proto PATH (a .proto file or a folder of them);
        // each may also come from RELAY_HOST, RELAY_PORT, RELAY_OBSERVER_KEY, RELAY_PROTO.
        public static int Main(string[] args)
        {
            string host = Option(args, "--host", "RELAY_HOST") ?? "localhost";
            string portText = Option(args, "--port", "RELAY_PORT") ?? "4000";
            string key = Option(args, "--observer-key", "RELAY_OBSERVER_KEY");
            string proto = Option(args, "--proto", "RELAY_PROTO");
            if (!int.TryParse(portText, out int port) || port <= 0 || port > 65535) { Console.Error.WriteLine($"bad port '{portText}'"); return 2; }
            if (!IsThisMachine(host)) { Console.Error.WriteLine($"refusing to bind to '{host}': only localhost, 127.x.x.x or ::1"); return 2; }

            var relay = new RelayServer(key, ProtoFrames.Load(proto));
            if (string.IsNullOrEmpty(key)) Console.WriteLine("warning: no observer key given (--observer-key or RELAY_OBSERVER_KEY); every register_observer is refused");

            var listener = new HttpListener();
            string prefixHost = host.Contains(':') ? $"[{host.Trim('[', ']')}]" : host;
            listener.Prefixes.Add($"http://{prefixHost}:{port}/");
            try { listener.Start(); }
            catch (Exception ex) { Console.Error.WriteLine($"cannot listen on {host}:{port}: {ex.Message}"); return 1; }
            Console.WriteLine($"relay listening on ws://{prefixHost}:{port}/");

            var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Cancel(); listener.Stop(); };
            _ = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    try { await Task.Delay(1000, stop.Token); } catch { break; }
                    try { relay.Tick(); } catch (Exception ex) { Console.WriteLine($"tick error: {ex.Message}"); }
                }
            });

            while (!stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { break; }
                _ = Task.Run(() => Serve(relay, context));
            }
            Console.WriteLine("relay stopped");
            return 0;
        }

        private static string Option(string[] args, string name, string env)
        {
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == name) return args[i + 1];
            string value = Environment.GetEnvironmentVariable(env);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static bool IsThisMachine(string host)
        {
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
            return IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip);
        }

        private static async Task Serve(RelayServer relay, HttpListenerContext context)
        {
            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }
            WebSocket socket;
            try { socket = (await context.AcceptWebSocketAsync(null)).WebSocket; }
            catch (Exception ex) { Console.WriteLine($"upgrade failed: {ex.Message}"); return; }

            // The client sends "Authorization: Bearer <token>": the player name for players, the
            // observer key (or the name when none is set) for observers.
            string auth = context.Request.Headers["Authorization"];
            string token = auth != null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7) : null;
            var client = relay.Connect(socket, token, context.Request.RemoteEndPoint?.ToString());

            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    byte[] bytes = message.ToArray();
                    message.SetLength(0);
                    try
                    {
                        if (result.MessageType == WebSocketMessageType.Text) relay.OnText(client, Encoding.UTF8.GetString(bytes));
                        else relay.OnBinary(client, bytes);
                    }
                    catch (Exception ex) { Console.WriteLine($"[{client.Id}] message error: {ex.Message}"); }
                }
            }
            catch (Exception ex) { Console.WriteLine($"[{client.Id}] receive ended: {ex.Message}"); }
            finally
            {
                relay.Disconnect(client);
                try { if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived) await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
                socket.Dispose();
            }
        }
    }
}
