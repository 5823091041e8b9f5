/*
 * The plugin entry point. It creates the shared link on first access, with its catalog cache in
 * the plugin data directory, and turns the link's connection changes into the host's plugin
 * status. Load subscribes to ConnectedChanged, sets the warning status at once and then starts the
 * retry loop. Unload detaches the link, disposes it and clears the field, so a later access builds
 * a new one.
 */
namespace Loupedeck.VisionSetPlugin
{
    using System;

    public class VisionSetPlugin : Plugin
    {
        // adjustments and commands share one link, which is also what waits for VisionSet
        private VisionSetLink _link;

        public override Boolean UsesApplicationApiOnly => true;

        public override Boolean HasNoApplication => true;

        /// <summary>The link with VisionSet : listening on localhost, waited for quietly.</summary>
        public VisionSetLink Link
        {
            get
            {
                // The lock makes the dial and key classes share one link, instead of each building
                // its own.
                lock (this._gate)
                {
                    if (this._link == null)
                    {
                        var folder = this.GetPluginDataDirectory();
                        // A failure here is ignored, and the link then carries on without reading
                        // or writing its cache.
                        try { System.IO.Directory.CreateDirectory(folder); } catch { }
                        var link = new VisionSetLink(System.IO.Path.Combine(folder, "catalog.json"));
                        link.Log = message => PluginLog.Info("VisionSet " + message);
                        this._link = link;
                    }
                    return this._link;
                }
            }
        }

        private readonly object _gate = new object();

        public VisionSetPlugin()
        {
            PluginLog.Init(this.Log);
            PluginResources.Init(this.Assembly);
        }

        public override void Load()
        {
            this.Link.ConnectedChanged += this.OnConnected;
            // The status starts as a warning because Start only connects in the background.
            this.OnConnected(false);
            this.Link.Start();
        }

        public override void Unload()
        {
            VisionSetLink link;
            lock (this._gate)
            {
                // The field is cleared under the same lock, so a concurrent Link access builds a
                // new link rather than returning the one being disposed.
                link = this._link;
                this._link = null;
            }
            if (link != null)
            {
                link.ConnectedChanged -= this.OnConnected;
                link.Dispose();
            }
        }

        /// <summary>
        /// The host may declare the plugin running as long as it lives ; this one
        /// knows whether VisionSet is, so it says so and the reason when it is not.
        /// </summary>
        private void OnConnected(Boolean on)
        {
            PluginLog.Info(on ? "VisionSet : lié" : "VisionSet : pas de lien");

            if (on) this.OnPluginStatusChanged(PluginStatus.Normal, null);
            else this.OnPluginStatusChanged(PluginStatus.Warning,
                "VisionSet is not running, or its control console is off (Settings › Control console).");
        }
    }
}
