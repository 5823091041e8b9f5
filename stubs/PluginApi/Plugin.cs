/*
 * A stand-in for the host's plugin API: the plug-in base class, its log file and the client
 * application. The host program itself is not rebuilt; this keeps what it would read (the status,
 * the names) where a host, the example or a test can read it.
 */
namespace Loupedeck
{
    using System;
    using System.IO;
    using System.Reflection;

    public enum PluginStatus { Normal, Warning }

    public enum ClientApplicationStatus { Unknown }

    public abstract class Plugin
    {
        /// <summary>Where the host keeps the plug-ins' data folders; tests point it elsewhere.</summary>
        public static String DataRoot { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PluginApi", "PluginData");

        // Set before the subclass constructor runs, as the host does.
        protected Plugin()
        {
            this.Log = new PluginLogFile(this.GetType().Name);
            this.Assembly = this.GetType().Assembly;
        }

        public PluginLogFile Log { get; }

        public Assembly Assembly { get; }

        public virtual Boolean UsesApplicationApiOnly => false;

        public virtual Boolean HasNoApplication => false;

        public PluginStatus Status { get; private set; }

        public String StatusMessage { get; private set; }

        /// <summary>Raised to the host after each OnPluginStatusChanged.</summary>
        public event Action StatusChanged;

        public virtual void Load() { }

        public virtual void Unload() { }

        public String GetPluginDataDirectory() => Path.Combine(DataRoot, this.GetType().Name);

        public void OnPluginStatusChanged(PluginStatus status, String message)
        {
            this.Status = status;
            this.StatusMessage = message;
            this.Log.Info($"status {status} {message}");
            this.StatusChanged?.Invoke();
        }
    }

    public sealed class PluginLogFile
    {
        private readonly String _name;

        public PluginLogFile(String name) => this._name = name;

        public void Verbose(String text) => this.Write("verbose", text, null);
        public void Verbose(Exception ex, String text) => this.Write("verbose", text, ex);
        public void Info(String text) => this.Write("info", text, null);
        public void Info(Exception ex, String text) => this.Write("info", text, ex);
        public void Warning(String text) => this.Write("warning", text, null);
        public void Warning(Exception ex, String text) => this.Write("warning", text, ex);
        public void Error(String text) => this.Write("error", text, null);
        public void Error(Exception ex, String text) => this.Write("error", text, ex);

        private void Write(String level, String text, Exception ex)
            => Console.WriteLine($"[{this._name}] {level}: {text}{(ex == null ? "" : " : " + ex.Message)}");
    }

    public abstract class ClientApplication
    {
        public String ProcessName => this.GetProcessName();

        public String BundleName => this.GetBundleName();

        protected virtual String GetProcessName() => null;

        protected virtual String GetBundleName() => null;

        public virtual ClientApplicationStatus GetApplicationStatus() => ClientApplicationStatus.Unknown;
    }
}
