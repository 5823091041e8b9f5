/*
 * Owns the only connection to the monitoring application. A background loop opens a WebSocket to a
 * fixed local port, asks for the catalog and the values, and reads JSON until the socket closes.
 * It then waits two seconds and tries again until disposed. Catalog messages replace the item
 * table and are saved to a cache file that the constructor reads back, and state messages merge
 * into a value table. Both tables sit behind one lock, because the reader thread writes while host
 * threads read.
 */
namespace Loupedeck.VisionSetPlugin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.WebSockets;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Parsed from one catalog element: missing or non-string fields become empty strings, and Hold
    /// is true only for a JSON true.
    /// </summary>
    public sealed class VisionSetItem
    {
        public String Id = "";
        public String Group = "";
        public String Title = "";
        public String Kind = "";
        public Boolean Hold;
    }

    /// <summary>
    /// The link with VisionSet : a WebSocket on localhost that carries JSON messages.
    /// This class is alone knowing the wire, holds the catalog and the latest values, and waits
    /// for VisionSet : when it is closed, the plugin shows the keys unlit and retries quietly.
    /// </summary>
    public sealed class VisionSetLink : IDisposable
    {
        public const Int32 Port = 39055;

        /// <summary>The link itself changed : the catalog, or whether anything is listening.</summary>
        public event Action CatalogChanged;

        /// <summary>Some of the control values changed. A null argument : all of them, the catalog was asked again.</summary>
        public event Action<IReadOnlyCollection<String>> StateChanged;

        /// <summary>True while VisionSet is listening and the link is alive.</summary>
        public event Action<Boolean> ConnectedChanged;

        public Boolean Connected { get; private set; }

        private readonly object _gate = new object();
        private readonly Dictionary<String, VisionSetItem> _catalog = new Dictionary<String, VisionSetItem>();
        /// <summary>
        /// Latest value per id, stored as cloned elements so they outlive the parsed document;
        /// emptied on every disconnect.
        /// </summary>
        private readonly Dictionary<String, JsonElement> _state = new Dictionary<String, JsonElement>();

        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        /// <summary>
        /// Lets only one send run on the socket at a time.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        private ClientWebSocket _socket;
        private readonly String _cacheFile;
        /// <summary>
        /// A closed application fails the same way every two seconds, so a failure text is logged
        /// only when it differs from the last one.
        /// </summary>
        private String _lastFailure;

        public Action<String> Log;

        public VisionSetLink(String cacheFile)
        {
            this._cacheFile = cacheFile;
            // Reading the cache before any connection fills the catalog, so keys and dials can be
            // declared while the application is closed.
            this.LoadCache();
        }

        /// <summary>Started once the plugin is loaded : the link retries alone until VisionSet listens.</summary>
        public void Start() => Task.Run(() => this.RunLoop(this._stop.Token));

        public IReadOnlyList<VisionSetItem> Items(params String[] kinds)
        {
            // Returns a copy taken under the lock, so callers can walk it while the reader thread
            // replaces the catalog.
            lock (this._gate) return this._catalog.Values.Where(i => kinds.Contains(i.Kind)).ToList();
        }

        public VisionSetItem Item(String id)
        {
            if (String.IsNullOrEmpty(id)) return null;

            lock (this._gate) return this._catalog.TryGetValue(id, out var item) ? item : null;
        }

        /// <summary>The last published value, `false` while nothing was received.</summary>
        public Boolean IsOn(String id)
        {
            lock (this._gate)
            {
                return id != null && this._state.TryGetValue(id, out var value) && value.ValueKind == JsonValueKind.True;
            }
        }

        public Double? Number(String id)
        {
            lock (this._gate)
            {
                return id != null && this._state.TryGetValue(id, out var value) && value.ValueKind == JsonValueKind.Number
                    ? value.GetDouble()
                    : null;
            }
        }

        /// <summary>
        /// Runs an item : `press`, or `adjust` with a number of ticks. Does nothing when
        /// VisionSet is not listening.
        /// </summary>
        public Boolean Run(String id, String action, Double? value = null)
        {
            // Actions while disconnected are dropped and return false; they are never queued.
            if (!this.Connected || String.IsNullOrEmpty(id)) return false;

            var message = new Dictionary<String, Object>
            {
                ["type"] = "do",
                ["id"] = id,
                ["action"] = action,
            };
            // A reset carries no value field; an adjust of -2 ticks sends "value": -2 as a JSON
            // number.
            if (value.HasValue) message["value"] = value.Value;

            this.Send(message);
            return true;
        }

        public void Dispose()
        {
            this._stop.Cancel();
            // Cancelling ends a pending connect or the two-second wait, and aborting ends a
            // pending receive, so the loop leaves.
            try { this._socket?.Abort(); } catch { }
        }

        // one connection after the other : a refused connection fails at once,
        // so it is retried quietly as long as the plugin is loaded
        private async Task RunLoop(CancellationToken stop)
        {
            while (!stop.IsCancellationRequested)
            {
                // A fresh socket is used on every round, as a ClientWebSocket cannot connect again
                // once it has failed or closed.
                var socket = new ClientWebSocket();
                try
                {
                    await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}"), stop).ConfigureAwait(false);
                    // The socket is published only after the connect succeeded, so Send never
                    // writes to one that is still connecting.
                    this._socket = socket;
                    this.SetConnected(true);
                    this.Send(new Dictionary<String, Object> { ["type"] = "hello", ["client"] = "MX Creative Console" });
                    this.Send(new Dictionary<String, Object> { ["type"] = "list" });
                    this.Send(new Dictionary<String, Object> { ["type"] = "get" });

                    await this.Receive(socket, stop).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    var reason = ex.GetType().Name + " : " + ex.Message;
                    if (reason != this._lastFailure)
                    {
                        this._lastFailure = reason;
                        this.Log?.Invoke("lien : " + reason);
                    }
                }
                finally
                {
                    // Runs after a normal close, a failure or a cancellation alike, so Connected
                    // always falls back to false and the values are cleared.
                    this._socket = null;
                    socket.Dispose();
                    this.SetConnected(false);
                }

                // Cancellation during the wait leaves the loop; otherwise the next attempt starts
                // two seconds later.
                try { await Task.Delay(2000, stop).ConfigureAwait(false); }
                catch (TaskCanceledException) { break; }
            }
        }

        private async Task Receive(ClientWebSocket socket, CancellationToken stop)
        {
            // A message longer than the 64 KiB buffer arrives in several reads, which are gathered
            // in the stream until EndOfMessage.
            var buffer = new Byte[64 * 1024];
            using var message = new MemoryStream();

            while (socket.State == WebSocketState.Open && !stop.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<Byte>(buffer), stop).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return;

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                // The length bound is needed because GetBuffer can return more bytes than were
                // written; SetLength(0) readies the stream for the next message.
                var text = System.Text.Encoding.UTF8.GetString(message.GetBuffer(), 0, (Int32)message.Length);
                message.SetLength(0);

                // Malformed JSON drops only that message; any other exception ends the connection
                // through RunLoop's catch.
                try { this.Handle(text); }
                catch (JsonException) { }
            }
        }

        private void Handle(String text)
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeElement)) return;

            switch (typeElement.GetString())
            {
                case "catalog":
                    if (!root.TryGetProperty("items", out var items)) break;

                    // The cache file and the event follow only a catalog that differs from the one
                    // held, so a reconnect resending the same catalog triggers neither.
                    if (this.ReadCatalog(items))
                    {
                        // kept for the next launch, VisionSet being off then
                        try { File.WriteAllText(this._cacheFile, items.GetRawText()); } catch { }
                        this.CatalogChanged?.Invoke();
                    }
                    break;

                case "state":
                    if (!root.TryGetProperty("values", out var values)) break;

                    var changed = new List<String>();
                    lock (this._gate)
                    {
                        foreach (var property in values.EnumerateObject())
                        {
                            // Values merge: ids absent from this message keep their old value, and
                            // Clone detaches each one from the document disposed when Handle
                            // returns.
                            this._state[property.Name] = property.Value.Clone();
                            changed.Add(property.Name);
                        }
                    }
                    // Raised after the lock is released, so handlers run without holding it.
                    this.StateChanged?.Invoke(changed);
                    break;
            }
        }

        private Boolean ReadCatalog(JsonElement items)
        {
            var catalog = new Dictionary<String, VisionSetItem>();
            foreach (var element in items.EnumerateArray())
            {
                String Text(String name) => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : "";

                var item = new VisionSetItem
                {
                    Id = Text("id"),
                    Group = Text("group"),
                    Title = Text("title"),
                    Kind = Text("kind"),
                    Hold = element.TryGetProperty("hold", out var hold) && hold.ValueKind == JsonValueKind.True,
                };
                // Items without an id are dropped, and a repeated id keeps its last entry.
                if (item.Id.Length > 0) catalog[item.Id] = item;
            }

            lock (this._gate)
            {
                // VisionSet sends the catalog each time it listens, on the new connection alone
                if (catalog.Count == this._catalog.Count && catalog.All(p =>
                    this._catalog.TryGetValue(p.Key, out var c) && c.Title == p.Value.Title
                        && c.Group == p.Value.Group && c.Kind == p.Value.Kind && c.Hold == p.Value.Hold))
                {
                    return false;
                }

                this._catalog.Clear();
                foreach (var pair in catalog) this._catalog[pair.Key] = pair.Value;
            }
            return true;
        }

        private void LoadCache()
        {
            try
            {
                if (!File.Exists(this._cacheFile)) return;

                using var doc = JsonDocument.Parse(File.ReadAllText(this._cacheFile));
                // An unreadable or corrupt cache is ignored, and the catalog stays empty until the
                // first connection.
                this.ReadCatalog(doc.RootElement);
            }
            catch (Exception) { }
        }

        private void SetConnected(Boolean on)
        {
            // A call that repeats the current value does nothing, so a connect that fails before
            // ever succeeding raises no events.
            if (this.Connected == on) return;
            this.Connected = on;
            if (on) this._lastFailure = null;
            this.Log?.Invoke(on ? "lien : pris" : "lien : perdu");

            if (!on) lock (this._gate) this._state.Clear();
            this.ConnectedChanged?.Invoke(on);
            // Null tells listeners that every value may have changed.
            this.StateChanged?.Invoke(null);
        }

        // one reader plus one sender : the sends are put in order, never overlapping
        private void Send(Dictionary<String, Object> message)
        {
            var socket = this._socket;
            if (socket == null || socket.State != WebSocketState.Open) return;

            // Serialized and queued for its turn on the caller's thread, so sends keep the order of
            // the calls; the send runs on the thread pool, so callers never wait on the network,
            // and its errors are swallowed.
            var data = JsonSerializer.SerializeToUtf8Bytes(message);
            var turn = this._sendLock.WaitAsync();
            Task.Run(async () =>
            {
                await turn.ConfigureAwait(false);
                try { await socket.SendAsync(new ArraySegment<Byte>(data), WebSocketMessageType.Text, true, this._stop.Token).ConfigureAwait(false); }
                catch (Exception) { }
                finally { this._sendLock.Release(); }
            });
        }
    }
}
