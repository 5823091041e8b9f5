/*
 * Shows each catalog item of kind "value" as a dial on the console. Turning a dial sends an adjust
 * with its tick count, and pressing it sends reset. Its text is the latest number the link holds
 * for that id. Loading subscribes to the shared link's catalog and state events, and unloading
 * removes both handlers.
 */
namespace Loupedeck.VisionSetPlugin
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One dial per exposed value: dragging it changes the value by ticks ; pressing it puts the default back.
    /// The exposed values are discovered over the link, they are not written in this code.
    /// </summary>
    public class VisionSetAdjustment : PluginDynamicAdjustment
    {
        private VisionSetLink Link => (this.Plugin as VisionSetPlugin)?.Link;

        // the dials already declared, so the list is added to, never rebuilt under the host
        private readonly HashSet<string> _added = new HashSet<string>();

        /// <summary>
        /// hasReset: true gives every dial a press action, which the host routes to RunCommand
        /// below.
        /// </summary>
        public VisionSetAdjustment() : base(hasReset: true, DeviceType.All) { }

        protected override Boolean OnLoad()
        {
            var link = this.Link;
            if (link == null) return false;

            link.CatalogChanged += this.Refill;
            link.StateChanged += this.OnState;
            this.Refill();
            return true;
        }

        protected override Boolean OnUnload()
        {
            var link = this.Link;
            if (link != null)
            {
                link.CatalogChanged -= this.Refill;
                link.StateChanged -= this.OnState;
            }

            return true;
        }

        private void Refill()
        {
            var added = false;
            foreach (var item in this.Link.Items("value"))
            {
                // Add returns false for an id already declared, so a catalog sent again never
                // declares a dial twice; ids missing from a later catalog stay declared.
                if (!this._added.Add(item.Id)) continue;

                this.AddParameter(item.Id, item.Title, item.Group);
                added = true;
            }

            // The host is told only when at least one new dial appeared, so an unchanged catalog
            // causes no refresh.
            if (!added) return;

            this.ParametersChanged();
            PluginLog.Info($"VisionSet : {this._added.Count} molettes");
        }

        // `null` from the link means the link itself changed, so every dial is asked again
        private void OnState(IReadOnlyCollection<String> ids)
        {
            if (ids == null)
            {
                this.AdjustmentValueChanged();
                return;
            }

            foreach (var id in ids)
            {
                if (this._added.Contains(id)) this.AdjustmentValueChanged(id);
            }
        }

        protected override void ApplyAdjustment(String actionParameter, Int32 diff)
            => this.Link?.Run(actionParameter, "adjust", diff);

        protected override void RunCommand(String actionParameter)
            => this.Link?.Run(actionParameter, "reset");

        protected override String GetAdjustmentValue(String actionParameter)
        {
            var value = this.Link?.Number(actionParameter);
            // A stored 0.5 shows as "0.50" with a dot in every locale; no value, or a value that
            // is not a number, gives an empty string.
            return value.HasValue ? value.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "";
        }
    }
}
