/*
 * Seven update stages; the default value, zero, is None.
 */
namespace CalviTor.Patch.Launcher.Wpf {
    public enum UpdateStage { None, Initializing, Downloading, Verifying, Completed, Failed, Cancelled }
}
