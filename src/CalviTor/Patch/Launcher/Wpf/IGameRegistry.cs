/*
 * Declares install lookups and install-record updates keyed by registry key name, display name or
 * GameDefinition, so the launcher can use MockGameRegistry or another implementation
 * interchangeably.
 */
using CalviTor.Patch.Launcher.Wpf.Models;
namespace CalviTor.Patch.Launcher.Wpf {
    public interface IGameRegistry {
        string TryGetInstallPath(string registryKeyName);
        string TryGetInstalledVersion(string registryKeyName);
        string TryGetArpUninstallString(string displayName);
        void UpdateVersion(string registryKeyName, string newVersion);
        void WriteLocatedInstallRecord(GameDefinition game, string installPath, string version, string launcherExePath);
        void RemoveLocatedInstallRecord(GameDefinition game);
        void ResolveAll(out string launcherInstallPath);
    }
}
