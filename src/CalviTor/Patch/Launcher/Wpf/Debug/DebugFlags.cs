/*
 * Reads launcher switches from an already-split argument dictionary into static flags and per-game
 * override tables that other launcher code reads. Parse must run before anything reads these
 * values. After Parse, ApplyRemoteUrlOverrides copies the URL overrides onto the matching game
 * definitions. MockGameRegistry reads MockStates and MockVersions in place of real install data.
 * All three tables compare game short names without regard to case.
 */
using System;
using System.Collections.Generic;
using CalviTor.Patch.Launcher.Wpf.Models;
namespace CalviTor.Patch.Launcher.Wpf.Debug {
    public static class DebugFlags {
        public static bool IsDebugMode { get; private set; }
        public static bool SkipMigration { get; private set; }
        public static bool SkipNetwork { get; private set; }
        public static string ConfigUrlOverride { get; private set; }
        /// <summary>
        /// Because the comparer ignores case, "Abc" and "abc" set the same entry, and the later
        /// write wins.
        /// </summary>
        public static Dictionary<string, GameMockState> MockStates { get; } = new Dictionary<string, GameMockState>(StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, string> MockVersions { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, string> RemoteUrlOverrides { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each call reassigns the three boolean flags, but the dictionaries keep their entries
        /// across calls. ConfigUrlOverride also keeps its old value when the switch is absent.
        /// Switch keys must include the leading slash.
        /// </summary>
        public static void Parse(Dictionary<string, string> args) {
            if (args == null) return;
            IsDebugMode = args.ContainsKey("/debug");
            SkipMigration = args.ContainsKey("/skipmigration");
            SkipNetwork = args.ContainsKey("/skipnetwork");
            if (args.TryGetValue("/configurl", out var url)) ConfigUrlOverride = url;
            if (args.TryGetValue("/mockstate", out var states)) ParseMockStates(states);
            if (args.TryGetValue("/mockversion", out var versions)) ParseMockVersions(versions);
            if (args.TryGetValue("/remoteurl", out var remoteUrls)) {
                // The value splits at its first space only, so "abc some path" gives key "abc" and
                // URL "some path". A value with no space yields one part and is ignored, so a
                // single call sets at most one override.
                var entry = remoteUrls.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (entry.Length == 2) RemoteUrlOverrides[entry[0].Trim()] = entry[1].Trim();
            }
        }

        /// <summary>
        /// Short names that GameDefinitions.ByShortName does not resolve are skipped without error.
        /// </summary>
        public static void ApplyRemoteUrlOverrides() {
            foreach (var kv in RemoteUrlOverrides) {
                var game = GameDefinitions.ByShortName(kv.Key);
                if (game != null) game.RemoteUrl = kv.Value;
            }
        }

        /// <summary>
        /// The expected form is "a=Installed,b=updateavailable". State names match without regard
        /// to case, and Enum.TryParse also accepts numeric text such as "2" for UpdateAvailable.
        /// Pairs without exactly one '=', or with an unparsable state, are skipped.
        /// </summary>
        private static void ParseMockStates(string raw) {
            foreach (var pair in raw.Split(new[] { ',' })) {
                var parts = pair.Trim().Split(new[] { '=' });
                if (parts.Length != 2) continue;
                var shortName = parts[0].Trim();
                if (Enum.TryParse(parts[1].Trim(), true, out GameMockState state)) MockStates[shortName] = state;
            }
        }

        /// <summary>
        /// Versions are stored as written, with no validation; "a=2.0" sets MockVersions["a"] to
        /// "2.0".
        /// </summary>
        private static void ParseMockVersions(string raw) {
            foreach (var pair in raw.Split(new[] { ',' })) {
                var parts = pair.Trim().Split(new[] { '=' });
                if (parts.Length != 2) continue;
                MockVersions[parts[0].Trim()] = parts[1].Trim();
            }
        }
    }
}
