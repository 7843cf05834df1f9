/*
 * Implements ILogger with methods that discard every message and exception, so code that needs a
 * logger runs without output. The shared Instance means no per-use allocation is needed.
 * Caller-info parameters exist only to match the interface.
 */
using CalviTor.Patch.Core.Logging;
using System;
using System.Runtime.CompilerServices;
namespace CalviTor.Patch.Launcher.Wpf.Debug {
    internal sealed class NullLogger : ILogger {
        public static readonly NullLogger Instance = new NullLogger();
        public void Debug(string msg, [CallerFilePath] string p = "", [CallerLineNumber] long l = 0, [CallerMemberName] string m = "") { }
        public void Info(string msg, [CallerFilePath] string p = "", [CallerLineNumber] long l = 0, [CallerMemberName] string m = "") { }
        public void Warning(string msg, [CallerFilePath] string p = "", [CallerLineNumber] long l = 0, [CallerMemberName] string m = "") { }
        public void Error(Exception ex, string msg, [CallerFilePath] string p = "", [CallerLineNumber] long l = 0, [CallerMemberName] string m = "") { }
    }
}
