/*
 * Names the process and bundle by which the host recognises the monitored application. It always
 * reports the application's status as unknown and leaves the connection state to the plugin.
 */
namespace Loupedeck.VisionSetPlugin
{
    using System;

    /// <summary>
    /// Tells the Loupedeck host which process and bundle belong to VisionSet.
    /// </summary>
    public class VisionSetApplication : ClientApplication
    {
        public VisionSetApplication() : base() { }

        protected override String GetProcessName() => "VisionSet";

        protected override String GetBundleName() => "com.cytevik.visionset.app";

        public override ClientApplicationStatus GetApplicationStatus() => ClientApplicationStatus.Unknown;
    }
}
