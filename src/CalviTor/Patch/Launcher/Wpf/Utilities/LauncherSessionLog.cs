/*
 * Keeps one process-wide log of launcher output in a numbered text file under the user's Documents
 * folder. EnsureSessionStarted or the first Append calls TryOpenWriter, which builds the directory
 * path, creates the directory and gets a new file from TryCreateExclusiveLogStream. That method
 * picks the file's id from ScanMaxNumericId. All state is guarded by _sync, and the writer is
 * opened at most once per process. After any open or write error the log quietly does nothing, so
 * callers never see logging exceptions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CalviTor.Patch.Launcher.Wpf.Utilities
{
    /// <summary>
    /// Appends launcher output to Documents\Pirates of the Burning Sea\log\Launcher_NNNNN.txt.
    /// NNNNN = one more than the largest existing numeric id; on an IO conflict the next id is tried.
    /// </summary>
    public sealed class LauncherSessionLog
    {
        /// <summary>
        /// The constructor is private, so every caller shares this single writer and its lock.
        /// </summary>
        public static readonly LauncherSessionLog Instance = new LauncherSessionLog();

        private const string LogSubFolder = "Pirates of the Burning Sea";
        private const string LogDirName = "log";
        private const string FilePrefix = "Launcher";
        private const int MinDigits = 5;
        private const int MaxOpenTries = 1000;
        /// <summary>
        /// The pattern is anchored and ignores case, so Launcher_7.TXT counts but
        /// Launcher_7.txt.bak does not.
        /// </summary>
        private static readonly Regex IdPattern = new Regex(@"^Launcher_(\d+)\.txt$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private StreamWriter _writer;
        /// <summary>
        /// Set before the open attempt, so with _failed it stops any second attempt whether or not
        /// the first one succeeded.
        /// </summary>
        private bool _opened;
        private bool _failed;
        private readonly object _sync = new object();

        private LauncherSessionLog()
        {
        }

        public void EnsureSessionStarted()
        {
            lock (_sync)
            {
                if (_opened || _failed)
                {
                    return;
                }
                TryOpenWriter();
            }
        }

        public void Append(string text)
        {
            // Empty or whitespace-only text writes nothing, not even a stamp, and does not open
            // the file.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            lock (_sync)
            {
                if (!_opened && !_failed)
                {
                    TryOpenWriter();
                }
                if (_writer == null)
                {
                    return;
                }
                try
                {
                    // The stamp is taken once per call, so all lines of one text share it. For
                    // example, "a\n\nb" writes two stamped lines and skips the blank one.
                    string stamp = DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy ", CultureInfo.InvariantCulture);
                    using (StringReader r = new StringReader(text))
                    {
                        string line;
                        while ((line = r.ReadLine()) != null)
                        {
                            if (line.Length == 0)
                            {
                                continue;
                            }
                            _writer.Write(stamp);
                            _writer.WriteLine(line);
                        }
                    }
                    _writer.Flush();
                }
                catch
                {
                    // Errors from disposing are swallowed, so a failed write never throws out of
                    // Append.
                    try
                    {
                        _writer?.Dispose();
                    }
                    catch
                    {
                    }
                    _writer = null;
                    _failed = true;
                }
            }
        }

        public static string GetLogDirectoryPath()
        {
            try
            {
                // Any error or an empty Documents path gives null, which TryOpenWriter treats as
                // failure.
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (string.IsNullOrEmpty(docs))
                {
                    return null;
                }
                return Path.GetFullPath(Path.Combine(docs, LogSubFolder, LogDirName));
            }
            catch
            {
                return null;
            }
        }

        private void TryOpenWriter()
        {
            // Set before the try, so even a failed open is never retried.
            _opened = true;
            try
            {
                string dir = GetLogDirectoryPath();
                if (string.IsNullOrEmpty(dir))
                {
                    _failed = true;
                    return;
                }
                Directory.CreateDirectory(dir);
                FileStream fs = TryCreateExclusiveLogStream(dir);
                if (fs == null)
                {
                    _failed = true;
                    return;
                }

                // The false argument writes no byte-order mark at the start of the file.
                UTF8Encoding utf8 = new UTF8Encoding(false);
                _writer = new StreamWriter(fs, utf8) { AutoFlush = true };
                string stamp = DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy ", CultureInfo.InvariantCulture);
                _writer.Write(stamp);
                _writer.WriteLine("PiratesLauncher session started.");
            }
            catch
            {
                _writer?.Dispose();
                _writer = null;
                _failed = true;
            }
        }

        /// <summary>Creates the next numbered log file, its id padded to at least MinDigits digits (Launcher_00001.txt, Launcher_100000.txt, …).</summary>
        private static FileStream TryCreateExclusiveLogStream(string logDir)
        {
            for (int attempt = 0; attempt < MaxOpenTries; attempt++)
            {
                int sequence = ScanMaxNumericId(logDir) + 1;
                // For sequence 42, Log10 is about 1.62; the floor plus one gives 2, and Max raises
                // it to 5, giving Launcher_00042.txt. Sequence is at least 1, so Log10 is never
                // taken of zero.
                int padLen = Math.Max(MinDigits, (int)Math.Floor(Math.Log10(sequence)) + 1);
                string stem = FilePrefix + "_" + sequence.ToString(CultureInfo.InvariantCulture).PadLeft(padLen, '0') + ".txt";
                string fullPath = Path.Combine(logDir, stem);
                try
                {
                    // CreateNew throws IOException if another process has taken the name, and the
                    // loop then rescans. FileShare.Read still lets others read the file while it
                    // is open.
                    return new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    // Denied access ends the search, since a retry would be denied too.
                    return null;
                }
            }
            // Reached only after MaxOpenTries conflicts in a row.
            return null;
        }

        /// <summary>
        /// Largest numeric id among Launcher_&lt;digits&gt;.txt files; other names are ignored.
        /// </summary>
        private static int ScanMaxNumericId(string logDir)
        {
            int max = 0;
            try
            {
                // The wildcard also matches names such as Launcher_old.txt, which the regex then
                // rejects.
                foreach (string path in Directory.GetFiles(logDir, FilePrefix + "_*.txt", SearchOption.TopDirectoryOnly))
                {
                    Match m = IdPattern.Match(Path.GetFileName(path));
                    if (!m.Success)
                    {
                        continue;
                    }
                    int n;
                    // Digit runs too large for an int fail to parse and are skipped.
                    if (int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    {
                        max = Math.Max(max, n);
                    }
                }
            }
            catch
            {
            }
            // If enumeration throws, this returns the largest id found so far, or 0 if none was
            // found.
            return max;
        }
    }
}
