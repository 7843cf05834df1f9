namespace CalviTor.Patch.Launcher.Wpf.Debug { public enum GameMockState { NotInstalled, Installed, UpdateAvailable } }
