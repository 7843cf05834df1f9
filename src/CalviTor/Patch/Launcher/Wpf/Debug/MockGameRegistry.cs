/*
 * Stands in for the real registry lookup by answering install path and version queries from the
 * DebugFlags mock tables. Games are found by exact RegistryKeyName match in GameDefinitions.All. A
 * game counts as present only when its mock state is Installed or UpdateAvailable, and a game with
 * no mock state counts as NotInstalled. ResolveAll writes every definition's path and version in
 * one pass, and the write methods only change the in-memory GameDefinition objects.
 */
using System.Collections.Generic;
using CalviTor.Patch.Launcher.Wpf.Models;
namespace CalviTor.Patch.Launcher.Wpf.Debug {
    public class MockGameRegistry : IGameRegistry {
        /// <summary>
        /// Keyed by registry key name, not short name. Used only when DebugFlags.MockVersions has
        /// no entry for the game.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultVersions = new Dictionary<string, string> {
            ["Pirates of the Burning Sea"] = "2.17.19",
            ["Pirates of the Burning Sea Legacy"] = "1.5.0",
            ["Pirates of the Burning Sea Test"] = "2.18.0-test"
        };
        private const string MockBasePath = @"C:\MockInstalls\Northwind Studio\";
        private const string MockLauncherPath = @"C:\MockInstalls\Northwind Studio\Launcher";

        public string TryGetInstallPath(string registryKeyName) {
            var game = FindByRegistryKeyName(registryKeyName);
            if (game == null) return null;
            var state = GetMockState(game);
            // The base path already ends in a backslash, so key "X" in state Installed yields the
            // base path followed by "X". Any other state yields null.
            return state != GameMockState.Installed && state != GameMockState.UpdateAvailable ? null : MockBasePath + game.RegistryKeyName;
        }
        public string TryGetInstalledVersion(string registryKeyName) {
            var game = FindByRegistryKeyName(registryKeyName);
            if (game == null) return null;
            var state = GetMockState(game);
            if (state == GameMockState.NotInstalled) return null;
            // Lookup order is the mock version by short name, then the default by registry key,
            // then "1.0.0". UpdateAvailable and Installed report the same version.
            if (DebugFlags.MockVersions.TryGetValue(game.ShortName, out var v)) return v;
            return DefaultVersions.TryGetValue(registryKeyName, out var d) ? d : "1.0.0";
        }
        /// <summary>
        /// Returns the same fixed command for every display name, including names that match no
        /// game.
        /// </summary>
        public string TryGetArpUninstallString(string displayName) =>
            "msiexec.exe /x {00000000-0000-0000-0000-000000000000} AI_UNINSTALLER_CTP=1";
        public void UpdateVersion(string registryKeyName, string newVersion) {
            // Only the first definition with a matching key changes, and an unknown key does
            // nothing. The mock tables are untouched, so a later ResolveAll puts the mock version
            // back.
            foreach (var game in GameDefinitions.All) if (game.RegistryKeyName == registryKeyName) { game.InstalledVersion = newVersion; return; }
        }
        /// <summary>
        /// launcherExePath is ignored, and a null game is a no-op.
        /// </summary>
        public void WriteLocatedInstallRecord(GameDefinition game, string installPath, string version, string launcherExePath) {
            if (game == null) return;
            game.InstallPath = installPath;
            game.InstalledVersion = version;
        }
        public void RemoveLocatedInstallRecord(GameDefinition game) {
            if (game == null) return;
            game.InstallPath = null;
            game.InstalledVersion = null;
        }
        /// <summary>
        /// Overwrites whatever UpdateVersion or the located-record methods set earlier, because it
        /// recomputes both values from the mock tables.
        /// </summary>
        public void ResolveAll(out string launcherInstallPath) {
            launcherInstallPath = MockLauncherPath;
            foreach (var game in GameDefinitions.All) {
                game.InstallPath = TryGetInstallPath(game.RegistryKeyName);
                game.InstalledVersion = TryGetInstalledVersion(game.RegistryKeyName);
            }
        }

        private static GameDefinition FindByRegistryKeyName(string keyName) {
            foreach (var g in GameDefinitions.All) if (g.RegistryKeyName == keyName) return g;
            return null;
        }
        private static GameMockState GetMockState(GameDefinition game) {
            return DebugFlags.MockStates.TryGetValue(game.ShortName, out var s) ? s : GameMockState.NotInstalled;
        }
    }
}
