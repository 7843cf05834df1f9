/*
 * Seven row states; the default value, zero, is NotInstalled.
 */
namespace CalviTor.Patch.Launcher.Wpf.Models {
    public enum GameRowState {
        NotInstalled, Checking, InstalledUpToDate, UpdateAvailable,
        RepairNeeded, IncompleteOperation, OperationInProgress
    }
}
