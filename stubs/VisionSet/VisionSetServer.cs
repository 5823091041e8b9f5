/*
 * Stands in for the VisionSet application's control console: a WebSocket server on
 * 127.0.0.1:39055 that serves the catalog and the values of a file, prints each message it
 * receives, carries out the actions and sends each change to every client. The application itself
 * is not rebuilt. Started as: dotnet run --project stubs/VisionSet -- FILE
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

if (args.Length != 1)
{
    Console.WriteLine("usage: dotnet run --project stubs/VisionSet -- FILE");
    return 1;
}
new VisionSet.VisionSetServer(File.ReadAllText(args[0])).Start();
Console.WriteLine($"VisionSet stand-in listening on 127.0.0.1:{VisionSet.VisionSetServer.Port}; Ctrl+C stops it");
await Task.Delay(Timeout.Infinite);
return 0;

namespace VisionSet
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.WebSockets;
    using System.Text;
    using System.Text.Json.Nodes;

    public sealed class VisionSetServer
    {
        public const Int32 Port = 39055;

        private readonly JsonArray _items;
        private readonly JsonObject _initial;
        private readonly JsonObject _values;
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<WebSocket> _clients = new List<WebSocket>();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>From a file's text: {"items":[…catalog items…],"values":{id: value…}}.</summary>
        public VisionSetServer(String json)
        {
            var root = JsonNode.Parse(json);
            this._items = root["items"].AsArray();
            this._initial = root["values"].AsObject();
            this._values = this._initial.DeepClone().AsObject();
            this._listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        }

        public void Start()
        {
            this._listener.Start();
            Task.Run(this.Accept);
        }

        /// <summary>Stops listening and drops every client, as the application does when it quits.</summary>
        public void Stop()
        {
            // Closing may find the connection of a client that left already disposed, after it
            // stopped listening.
            try { this._listener.Close(); } catch (ObjectDisposedException) { }
            lock (this._clients) foreach (var client in this._clients) client.Abort();
        }

        private async Task Accept()
        {
            while (this._listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await this._listener.GetContextAsync(); }
                catch (Exception) { return; }

                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                _ = Task.Run(() => this.Serve(socket));
            }
        }

        private async Task Serve(WebSocket socket)
        {
            lock (this._clients) this._clients.Add(socket);
            var buffer = new Byte[64 * 1024];
            using var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<Byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;

                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;

                    var text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    Console.WriteLine("< " + text);
                    await this.Handle(socket, JsonNode.Parse(text));
                }
            }
            catch (Exception ex) { Console.WriteLine("client dropped: " + ex.Message); }
            finally
            {
                lock (this._clients) this._clients.Remove(socket);
                socket.Dispose();
            }
        }

        private async Task Handle(WebSocket socket, JsonNode message)
        {
            switch (message["type"]?.ToString())
            {
                case "hello":
                    Console.WriteLine("client: " + message["client"]);
                    break;
                case "list":
                    await this.Send(socket, new JsonObject { ["type"] = "catalog", ["items"] = this._items.DeepClone() });
                    break;
                case "get":
                    JsonNode values;
                    lock (this._values) values = this._values.DeepClone();
                    await this.Send(socket, new JsonObject { ["type"] = "state", ["values"] = values });
                    break;
                case "do":
                    await this.Do(message["id"]?.ToString(), message["action"]?.ToString(), message["value"]);
                    break;
                default:
                    Console.WriteLine("unknown message, ignored");
                    break;
            }
        }

        private async Task Do(String id, String action, JsonNode ticks)
        {
            var kind = this._items.FirstOrDefault(i => i?["id"]?.ToString() == id)?["kind"]?.ToString();
            JsonObject state;
            lock (this._values)
            {
                var value = this._values[id ?? ""];
                switch (action)
                {
                    case "press" when kind == "toggle":
                        value = !(value?.GetValue<Boolean>() ?? false);
                        break;
                    case "press" when kind == "trigger":
                        Console.WriteLine("triggered: " + id);
                        return;
                    case "adjust" when kind == "value":
                        value = (value?.GetValue<Double>() ?? 0) + (ticks?.GetValue<Double>() ?? 0) * 0.01;
                        break;
                    case "reset" when kind != null && this._initial.ContainsKey(id):
                        value = this._initial[id].DeepClone();
                        break;
                    default:
                        Console.WriteLine($"unknown id or action, ignored: {id} {action}");
                        return;
                }
                this._values[id] = value;
                state = new JsonObject { ["type"] = "state", ["values"] = new JsonObject { [id] = value.DeepClone() } };
            }

            WebSocket[] clients;
            lock (this._clients) clients = this._clients.ToArray();
            foreach (var client in clients) await this.Send(client, state);
        }

        // one send at a time on the sockets
        private async Task Send(WebSocket socket, JsonObject message)
        {
            var data = Encoding.UTF8.GetBytes(message.ToJsonString());
            await this._sendLock.WaitAsync();
            try { await socket.SendAsync(new ArraySegment<Byte>(data), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception ex) { Console.WriteLine("send failed: " + ex.Message); }
            finally { this._sendLock.Release(); }
        }
    }
}
