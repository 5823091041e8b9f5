/*
 * A stand-in for the host's plugin API: the dynamic keys and dials. The device and the host's
 * routing are not rebuilt; the public members below are what the host would call for a key press,
 * a dial turn or press, and what it reads to show the keys and dials.
 */
namespace Loupedeck
{
    using System;
    using System.Collections.Generic;

    public enum DeviceType { All }

    public enum PluginImageSize { Width90 }

    public sealed record ActionParameter(String Name, String DisplayName, String GroupName);

    /// <summary>What keys and dials have in common.</summary>
    public abstract class PluginDynamicAction
    {
        private readonly List<ActionParameter> _parameters = new List<ActionParameter>();

        /// <summary>Handed in by the host before it loads the action.</summary>
        public Plugin Plugin { get; set; }

        public IReadOnlyList<ActionParameter> Parameters
        {
            get { lock (this._parameters) return this._parameters.ToArray(); }
        }

        public event Action ParametersUpdated;

        /// <summary>A null parameter: every image.</summary>
        public event Action<String> ImageUpdated;

        /// <summary>A null parameter: every value.</summary>
        public event Action<String> ValueUpdated;

        public Boolean Load() => this.OnLoad();

        public Boolean Unload() => this.OnUnload();

        protected virtual Boolean OnLoad() => true;

        protected virtual Boolean OnUnload() => true;

        protected virtual void RunCommand(String actionParameter) { }

        protected void AddParameter(String name, String displayName, String groupName)
        {
            lock (this._parameters) this._parameters.Add(new ActionParameter(name, displayName, groupName));
        }

        protected void ParametersChanged() => this.ParametersUpdated?.Invoke();

        protected void ActionImageChanged(String actionParameter = null) => this.ImageUpdated?.Invoke(actionParameter);

        protected void AdjustmentValueChanged(String actionParameter = null) => this.ValueUpdated?.Invoke(actionParameter);
    }

    public abstract class PluginDynamicCommand : PluginDynamicAction
    {
        protected PluginDynamicCommand(DeviceType deviceType) { }

        public void Press(String actionParameter) => this.RunCommand(actionParameter);

        public String DisplayName(String actionParameter) => this.GetCommandDisplayName(actionParameter, PluginImageSize.Width90);

        public BitmapImage Image(String actionParameter) => this.GetCommandImage(actionParameter, PluginImageSize.Width90);

        protected virtual String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize) => actionParameter;

        protected virtual BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize) => null;
    }

    public abstract class PluginDynamicAdjustment : PluginDynamicAction
    {
        private readonly Boolean _hasReset;

        protected PluginDynamicAdjustment(Boolean hasReset, DeviceType deviceType) => this._hasReset = hasReset;

        public void Turn(String actionParameter, Int32 ticks) => this.ApplyAdjustment(actionParameter, ticks);

        /// <summary>A dial press reaches RunCommand only when the dial has a reset.</summary>
        public void Press(String actionParameter)
        {
            if (this._hasReset) this.RunCommand(actionParameter);
        }

        public String Value(String actionParameter) => this.GetAdjustmentValue(actionParameter);

        protected virtual void ApplyAdjustment(String actionParameter, Int32 diff) { }

        protected virtual String GetAdjustmentValue(String actionParameter) => null;
    }
}
