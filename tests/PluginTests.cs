// The tests share port 39055 and the host's data root, so none runs beside another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Loupedeck.VisionSetPlugin.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Threading;
    using VisionSet;
    using Xunit;

    /// <summary>The plug-in, a key and a dial class joined as the host joins them.</summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Each test gets a new instance of this class, so these objects are never shared between
        /// tests.
        /// </summary>
        private readonly VisionSetPlugin _plugin;
        private readonly VisionSetCommand _command;
        private readonly VisionSetAdjustment _adjustment;
        private VisionSetServer _server;

        public PluginTests()
        {
            // A new temporary data root is set before the plug-in is created, so a catalog cached
            // by one test is never read by the next.
            Plugin.DataRoot = Directory.CreateTempSubdirectory().FullName;
            this._plugin = new VisionSetPlugin();
            this._command = new VisionSetCommand { Plugin = this._plugin };
            this._adjustment = new VisionSetAdjustment { Plugin = this._plugin };
        }

        public void Dispose()
        {
            this._command.Unload();
            this._adjustment.Unload();
            this._plugin.Unload();
            this._server?.Stop();
            Directory.Delete(Plugin.DataRoot, true);
        }

        /// <summary>
        /// The plug-in's data directory is the data root joined with the plug-in's type name, so
        /// this is a catalog.json in the test's own folder.
        /// </summary>
        private String CacheFile => Path.Combine(this._plugin.GetPluginDataDirectory(), "catalog.json");

        private void Cache(String items)
        {
            Directory.CreateDirectory(this._plugin.GetPluginDataDirectory());
            // The text is written as given, even when it is not valid JSON, so tests can hand the
            // plug-in a bad cache.
            File.WriteAllText(this.CacheFile, items);
        }

        /// <summary>VisionSet's stand-in on a catalog file's text, by default its shipped one, then the plug-in and its actions.</summary>
        private void StartWithVisionSet(String catalog = null)
        {
            // Without a catalog, the shipped catalog.json is read from the working directory; it
            // carries both the items and their starting values.
            this._server = new VisionSetServer(catalog ?? File.ReadAllText("catalog.json"));
            this._server.Start();
            this.LoadAll();
        }

        private void LoadAll()
        {
            this._plugin.Load();
            this._command.Load();
            this._adjustment.Load();
        }

        /// <summary>
        /// Polls the condition for up to ten seconds and fails the test if it never turns true.
        /// </summary>
        private static void Until(Func<Boolean> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)));

        [Fact]
        public void StatusIsWarningWithItsMessageWhileNothingListens()
        {
            this._plugin.Load();

            Assert.Equal(PluginStatus.Warning, this._plugin.Status);
            Assert.Contains("VisionSet is not running", this._plugin.StatusMessage);
        }

        [Fact]
        public void CachedCatalogDeclaresKeysAndDialsBeforeAnyConnection()
        {
            // The trigger and the toggle become keys, the value becomes a dial, and the menu item
            // becomes neither; order and titles carry over.
            this.Cache("""
                [{"id":"page.next","group":"page","title":"Next page","kind":"trigger"},
                 {"id":"live.record","group":"live","title":"Record","kind":"toggle"},
                 {"id":"grade.exposure","group":"grade","title":"Exposure","kind":"value"},
                 {"id":"other.thing","group":"other","title":"Other","kind":"menu"}]
                """);

            this.LoadAll();

            Assert.Equal(new[] { new ActionParameter("page.next", "Next page", "page"), new ActionParameter("live.record", "Record", "live") },
                this._command.Parameters);
            Assert.Equal(new[] { new ActionParameter("grade.exposure", "Exposure", "grade") }, this._adjustment.Parameters);
        }

        [Fact]
        public void KeyColourIsItsGroupsOrTheDefault()
        {
            Assert.Equal(new BitmapColor(0xE0, 0x31, 0x2B), VisionSetColors.Of("live.record"));
            Assert.Equal(new BitmapColor(0x8E, 0x8E, 0x93), VisionSetColors.Of("nogroup"));
            Assert.Equal(new BitmapColor(0x8E, 0x8E, 0x93), VisionSetColors.Of(null));
        }

        [Fact]
        public void CatalogItemWithoutIdIsDroppedAndNonStringFieldsAreEmpty()
        {
            // The first item has no id and is dropped; the group 7 and title true are not strings,
            // so they come out empty.
            this.Cache("""[{"group":"page","title":"No id","kind":"trigger"},{"id":"live.record","group":7,"title":true,"kind":"toggle"}]""");

            this._command.Load();

            Assert.Equal(new[] { new ActionParameter("live.record", "", "") }, this._command.Parameters);
        }

        [Fact]
        public void CorruptCacheIsIgnored()
        {
            // The closing bracket is missing, so the cache is not valid JSON; loading still
            // succeeds, with no keys.
            this.Cache("""[{"id":"live.record","kind":"toggle"}""");

            this._command.Load();

            Assert.Empty(this._command.Parameters);
        }

        [Fact]
        public void WhileDisconnectedRunIsRefusedKeysAreGreyAndDialsEmpty()
        {
            this.Cache("""[{"id":"live.record","title":"Record","kind":"toggle"},{"id":"grade.exposure","kind":"value"}]""");
            this.LoadAll();

            Assert.False(this._plugin.Link.Run("live.record", "press"));
            var image = this._command.Image("live.record");
            Assert.Equal((new BitmapColor(0x3C, 0x3C, 0x3E), "Record", new BitmapColor(0xD2, 0xD2, 0xD7)), (image.Fill, image.Text, image.TextColor));
            Assert.Equal("", this._adjustment.Value("grade.exposure"));
        }

        [Fact]
        public void StatusIsNormalWhileVisionSetListens()
        {
            this.StartWithVisionSet();
            Until(() => this._plugin.Status == PluginStatus.Normal);

            // Stopping aborts every client, which the plug-in must notice to report the warning
            // again.
            this._server.Stop();

            Until(() => this._plugin.Status == PluginStatus.Warning);
        }

        [Fact]
        public void CatalogFromVisionSetDeclaresKeysAndDialsAndIsCached()
        {
            this.StartWithVisionSet();

            // Two dials mean the catalog has arrived: the shipped file declares three keys and two
            // dials, and all five items are written to the cache.
            Until(() => this._adjustment.Parameters.Count == 2);
            Assert.Equal(new[] { "page.next", "live.record", "guides.grid" }, this._command.Parameters.Select(p => p.Name));
            Assert.Equal(new[] { "grade.exposure", "look.mix" }, this._adjustment.Parameters.Select(p => p.Name));
            Assert.Equal(5, JsonDocument.Parse(File.ReadAllText(this.CacheFile)).RootElement.GetArrayLength());
        }

        [Fact]
        public void CatalogThatDiffersOnlyInHoldIsStoredAndCached()
        {
            var shipped = JsonNode.Parse(File.ReadAllText("catalog.json"));
            // The cache starts equal to the shipped items, so the only difference VisionSet sends
            // is the hold flag on the first item, page.next.
            this.Cache(shipped["items"].ToJsonString());
            shipped["items"][0]["hold"] = true;

            this.StartWithVisionSet(shipped.ToJsonString());

            Until(() => File.ReadAllText(this.CacheFile).Contains("\"hold\":true"));
            Assert.True(this._plugin.Link.Item("page.next").Hold);
        }

        [Fact]
        public void PressingAToggleFlipsItAndLightsItsKey()
        {
            this.StartWithVisionSet();
            // Waiting for the connection first matters because a press while disconnected is
            // refused.
            Until(() => this._plugin.Link.Connected);

            this._command.Press("live.record");

            // A lit toggle takes its group's colour, the same red that VisionSetColors gives the
            // live group, with white text.
            Until(() => this._command.Image("live.record").Fill == new BitmapColor(0xE0, 0x31, 0x2B));
            Assert.Equal(BitmapColor.White, this._command.Image("live.record").TextColor);
        }

        [Fact]
        public void TurningADialAddsItsTicksAndPressingItResets()
        {
            this.StartWithVisionSet();
            // The shipped values start grade.exposure at 0.5, shown with two decimals.
            Until(() => this._adjustment.Value("grade.exposure") == "0.50");

            this._adjustment.Turn("grade.exposure", 3);
            Until(() => this._adjustment.Value("grade.exposure") == "0.53");

            this._adjustment.Press("grade.exposure");
            Until(() => this._adjustment.Value("grade.exposure") == "0.50");
        }
    }
}
