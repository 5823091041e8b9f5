/*
 * Shows each catalog item of kind "trigger" or "toggle" as a console key that sends a press action
 * and draws itself from the link's live state. New ids are appended to the set of declared keys,
 * so the host's list only grows. State updates redraw only the keys they name, or every key when
 * the link passes null after a connect or disconnect. A key is filled with one of three colours: a
 * group colour while connected and the value is true, a dark fill while connected and off, and a
 * lighter grey while nothing is connected.
 */
namespace Loupedeck.VisionSetPlugin
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One key per exposed button, panel button, state button and menu entry.
    /// The key lights up from the value VisionSet publishes for it, and runs it when pressed.
    /// </summary>
    public class VisionSetCommand : PluginDynamicCommand
    {
        private VisionSetLink Link => (this.Plugin as VisionSetPlugin)?.Link;

        // the keys already declared, so the list is added to, never rebuilt under the host
        private readonly HashSet<string> _added = new HashSet<string>();

        public VisionSetCommand() : base(DeviceType.All) { }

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
            // Only these two kinds become keys; "value" items are taken by the dial class, so an
            // item never becomes both.
            foreach (var item in this.Link.Items("trigger", "toggle"))
            {
                if (!this._added.Add(item.Id)) continue;

                this.AddParameter(item.Id, item.Title, item.Group);
                added = true;
            }

            if (!added) return;

            this.ParametersChanged();
            PluginLog.Info($"VisionSet : {this._added.Count} touches");
        }

        // `null` from the link means the link itself changed, so every key is asked again
        private void OnState(IReadOnlyCollection<String> ids)
        {
            if (ids == null)
            {
                this.ActionImageChanged();
                return;
            }

            foreach (var id in ids)
            {
                // Ids in a state update that are not declared keys, such as dial values, are
                // ignored here.
                if (this._added.Contains(id)) this.ActionImageChanged(id);
            }
        }

        protected override void RunCommand(String actionParameter)
            => this.Link?.Run(actionParameter, "press");

        protected override String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize)
            => this.Link?.Item(actionParameter)?.Title ?? actionParameter;

        protected override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            var link = this.Link;
            var label = link?.Item(actionParameter)?.Title ?? actionParameter ?? "VisionSet";

            using var bitmap = new BitmapBuilder(imageSize);
            // IsOn is true only for a JSON true, so numbers, strings and missing values all draw
            // as off.
            var on = link != null && link.Connected && link.IsOn(actionParameter);
            var color = on ? VisionSetColors.Of(actionParameter)
                        : link != null && link.Connected ? new BitmapColor(0x1C, 0x1C, 0x1E)
                        : new BitmapColor(0x3C, 0x3C, 0x3E);
            bitmap.Clear(color);
            bitmap.DrawText(label, on ? BitmapColor.White : new BitmapColor(0xD2, 0xD2, 0xD7));
            return bitmap.ToImage();
        }
    }

    // one colour per kind of thing, the catalog carries no image
    internal static class VisionSetColors
    {
        public static BitmapColor Of(String id)
        {
            // A null id becomes an empty string and gets the default colour. An id like "image.x"
            // gives group "image", and an id with no dot is its own group.
            var group = (id ?? "").Split('.')[0];
            switch (group)
            {
                case "page": return new BitmapColor(0x34, 0x78, 0xF6);
                case "live": return new BitmapColor(0xE0, 0x31, 0x2B);
                case "image": return new BitmapColor(0x1D, 0x9E, 0x75);
                case "guides": return new BitmapColor(0xD9, 0xA3, 0x00);
                case "look": return new BitmapColor(0x7F, 0x77, 0xDD);
                case "grade": return new BitmapColor(0xD4, 0x53, 0x7E);
                case "play": return new BitmapColor(0x8A, 0x8A, 0x90);
                case "viewer": return new BitmapColor(0xB0, 0x5C, 0xC8);
                case "out": return new BitmapColor(0xE8, 0x84, 0x2C);
                default: return new BitmapColor(0x8E, 0x8E, 0x93);
            }
        }
    }
}
