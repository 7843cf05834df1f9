/*
 * Installs, updates and removes a Windows game inside a chosen folder, checks downloads against
 * expected sizes and SHA-256 hashes, and explains launch failures. A full install unpacks a zip
 * archive into a randomly named staging folder beside the target. An incremental update downloads
 * an index, finds installed files whose size or hash differ, fetches one zip per distinct blob
 * into a cache and stages each file from it. Both paths move stale inventory entries and replaced
 * files into a backup folder, move staged files in, and write a plain-text inventory last; any
 * exception undoes the recorded moves in reverse. Uninstall deletes files named by that inventory
 * plus a fixed list of game files and folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public static class SafeInstall
{
    /// <summary>
    /// Name of the inventory at the root of the game folder: one relative path per line, written as
    /// the last step of each install and read back to find stale files and to drive uninstall.
    /// Archive and index contents may not use this name.
    /// </summary>
    public const string Inventory = ".pirates-installed-files.txt";

    // Rejects traversal and reparse points.
    public static string Child(string root, string relative)
    {
        // Empty or whitespace names, rooted paths and any colon are refused before normalizing;
        // the colon test also rules out drive-relative forms such as C:x.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0)
            throw new IOException("Недопустимый путь в пакете игры");
        // The root gets exactly one trailing separator so the prefix test cannot accept a sibling:
        // with root C:\Games\Pirates, the result C:\Games\PiratesOld\x fails because it does not
        // start with C:\Games\Pirates\.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Forward slashes from zip entry names and index paths become platform separators before
        // combining.
        string full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new IOException("Файл выходит за пределы папки игры");

        // Reject reparse points from the new path up to the selected game folder.
        // GetFullPath has already removed "." and "..", so this catches links that
        // appear anywhere in the newly entered subtree.
        for (string current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            // Only entries that already exist are checked, so parts of the path to be created
            // later pass. The root itself is checked before the loop stops, so a linked game
            // folder is refused too.
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Папка установки содержит символическую ссылку: " + current);
            string currentRoot = current.TrimEnd(Path.DirectorySeparatorChar);
            if (string.Equals(currentRoot, fullRoot.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)) break;
        }
        return full;
    }

    /// <summary>
    /// Installs a full game archive into target and returns the number of game files installed, not
    /// counting the inventory. committed receives the index of each file once it is in place; the
    /// last index is the inventory. A cancelled token or any failure rolls back every recorded
    /// move.
    /// </summary>
    public static int Extract(string zip, string target, string skip, string running,
        CancellationToken token, Action<int> committed = null)
    {
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        string parent = Path.GetDirectoryName(target);
        // A drive root has no parent and is refused; Child then checks both the target and its
        // parent for reparse points.
        if (string.IsNullOrEmpty(parent)) throw new IOException("Выберите отдельную папку для игры");
        Child(parent, Path.GetFileName(target));
        // The stage sits beside the target, so the later File.Move calls stay on one volume; a new
        // GUID gives each run its own folder.
        string stage = Path.Combine(parent, ".pirates-stage-" + Guid.NewGuid().ToString("N"));
        string content = Path.Combine(stage, "content");
        string backup = Path.Combine(stage, "backup");
        // Set only when a rollback step fails; it keeps the staging folder, and with it the
        // backups, on disk.
        bool keepBackup = false;
        // Read before anything is created so the finally block knows whether the target folder is
        // new.
        bool hadTarget = Directory.Exists(target);
        // Ordered log of every move into or out of the target; rollback walks it backwards.
        var changes = new List<Change>();
        try
        {
            Directory.CreateDirectory(content);
            Directory.CreateDirectory(backup);
            using (var archive = ZipFile.OpenRead(zip))
            {
                long total = 0;
                foreach (var entry in archive.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    // Entry names resolve through Child against the staging content folder, so
                    // names with .. or absolute paths throw before anything is written.
                    string output = Child(content, entry.FullName);
                    // Names ending in a slash are directory entries; they only create the folder
                    // and add nothing to the size total.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) Directory.CreateDirectory(output);
                    else
                    {
                        total += entry.Length;
                        // The sum of declared uncompressed lengths is capped at 12 GiB
                        // (12,884,901,888 bytes), checked before each file is written.
                        if (total > 12L*1024*1024*1024) throw new IOException("Распакованный пакет слишком велик");
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        // CreateNew makes a second entry with the same name throw instead of
                        // overwriting the first.
                        using (var input = entry.Open())
                        using (var outputStream = new FileStream(output, FileMode.CreateNew,
                            FileAccess.Write, FileShare.None, 128*1024))
                            Copy(input, outputStream, token, null);
                    }
                }
            }
            // Files under a top-level Pirates folder are installed from that folder, otherwise the
            // whole content folder is the game root; either way Pirates.exe must sit at that root.
            string source = Directory.Exists(Path.Combine(content, "Pirates")) ? Path.Combine(content, "Pirates") : content;
            if (!File.Exists(Path.Combine(source, "Pirates.exe"))) throw new IOException("В архиве нет Pirates.exe");
            string sourceRoot = source.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // stagedFiles and relatives share indexes; the commit loop pairs stagedFiles[i] with
            // relatives[i].
            var stagedFiles = new List<string>(Directory.GetFiles(source, "*", SearchOption.AllDirectories));
            var relatives = new List<string>();
            var desired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in stagedFiles)
            {
                string relative = file.Substring(sourceRoot.Length);
                // Resolving dest here checks the target side of every path before anything is
                // moved.
                string dest = Child(target, relative);
                if (Path.GetFileName(relative).Equals(Inventory, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Служебный файл в архиве");
                // When the archive's copy of the skip file would land exactly on the running
                // executable, it is redirected to .launcher-update under the same name, and the
                // inventory records the redirected path.
                if (!string.IsNullOrEmpty(skip) && Path.GetFileName(relative).Equals(skip, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(dest, Path.GetFullPath(running), StringComparison.OrdinalIgnoreCase))
                    relative = Path.Combine(".launcher-update", skip);
                relatives.Add(relative);
                desired.Add(Child(target, relative));
            }
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(target);
            string oldInventory = Child(target, Inventory);
            // Each previous inventory line that this archive no longer provides, that is not the
            // running executable and that still exists is moved to the backup folder, so it leaves
            // the game but stays recoverable. A line rejected by Child aborts the install.
            if (File.Exists(oldInventory)) foreach (string old in File.ReadAllLines(oldInventory))
            {
                string dest = Child(target, old);
                if (!desired.Contains(dest) && !dest.Equals(running, StringComparison.OrdinalIgnoreCase) && File.Exists(dest))
                {
                    token.ThrowIfCancellationRequested();
                    // Backups are numbered by their position in changes, so each backup name is
                    // unique within the run.
                    var change = new Change { Path = dest, Backup = Path.Combine(backup, changes.Count.ToString()) };
                    changes.Add(change);
                    File.Move(dest, change.Backup);
                }
            }
            // The final inventory is last so a prior successful install never looks
            // complete if new files were only partially moved.
            for (int i = 0; i <= stagedFiles.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                string staged = i == stagedFiles.Count ? Path.Combine(stage, Inventory)
                    : stagedFiles[i];
                string dest = i == stagedFiles.Count ? oldInventory : Child(target, relatives[i]);
                if (i == stagedFiles.Count) {
                    // A skip file already present in the target root but not installed under that
                    // plain name is still listed, so uninstall finds it. The list lookup is
                    // case-sensitive.
                    if (!string.IsNullOrEmpty(skip))
                    {
                        string skipPath = Path.Combine(target, skip);
                        if (File.Exists(skipPath) && !relatives.Contains(skip)) relatives.Add(skip);
                    }
                    File.WriteAllLines(staged, relatives.ToArray());
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // The change is logged before any move, so a failure between the two moves is
                // still rolled back. Added is set only after the new file is in place, so rollback
                // deletes only files this run placed; where dest did not exist, no backup is made.
                var change = new Change { Path = dest, Backup = Path.Combine(backup, changes.Count.ToString()) };
                changes.Add(change);
                if (File.Exists(dest)) File.Move(dest, change.Backup);
                File.Move(staged, dest);
                change.Added = true;
                if (committed != null) committed(i);
            }
            token.ThrowIfCancellationRequested();
            // Runs inside the try after everything is committed, so an exception from it also
            // rolls the install back.
            Game.PrepareScreenshots(target);
            return stagedFiles.Count;
        }
        catch
        {
            // Putting every moved file back preserves the previously working game on
            // cancellation, an IO error, or any exception during inventory replacement.
            for (int i = changes.Count - 1; i >= 0; i--)
            {
                var change = changes[i];
                // A file this run placed is deleted first, then its backup, if any, is moved back;
                // a failure on one entry is noted and the loop continues with the rest.
                try { if (change.Added && File.Exists(change.Path)) File.Delete(change.Path);
                    if (File.Exists(change.Backup)) File.Move(change.Backup, change.Path); }
                catch { keepBackup = true; }
            }
            // If anything could not be restored, the original exception is replaced by one naming
            // the backup folder, which finally then leaves on disk; otherwise it is rethrown
            // unchanged.
            if (keepBackup) throw new IOException("Не удалось полностью откатить установку. Резервные файлы сохранены: " + backup);
            throw;
        }
        finally
        {
            // Deleting the stage also removes leftover extracted files; errors from this cleanup
            // are swallowed.
            if (!keepBackup) { try { Directory.Delete(stage, true); } catch { } }
            // Remove only empty directories when the target folder did not exist before.
            if (!hadTarget && Directory.Exists(target)) RemoveEmptyDirectories(target);
        }
    }

    /// <summary>
    /// Copies in 128 KiB chunks, checking the token between each read and its write and once more
    /// at end of stream; progress, when given, receives the byte count of each written chunk.
    /// </summary>
    public static void Copy(Stream input, Stream output, CancellationToken token, Action<int> progress)
    {
        byte[] buffer = new byte[128*1024]; int n;
        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            output.Write(buffer, 0, n);
            if (progress != null) progress(n);
        }
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Returns null when the file exists, has exactly size bytes and its SHA-256 matches expected;
    /// otherwise returns an error message instead of throwing. Cancellation still throws.
    /// </summary>
    public static string Verify(string file, long size, string expected, CancellationToken token)
    {
        // The size test runs first, so a missing or wrongly sized file is rejected without
        // hashing.
        if (!File.Exists(file) || new FileInfo(file).Length != size) return "Размер загрузки не совпадает с подписанным описанием";
        using (var stream = File.OpenRead(file)) using (var sha = SHA256.Create())
        {
            var buffer = new byte[128*1024]; int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, n, null, 0); }
            sha.TransformFinalBlock(new byte[0], 0, 0); token.ThrowIfCancellationRequested();
            // BitConverter gives uppercase hex pairs joined by dashes; removing them leaves 64 hex
            // digits, compared without regard to case.
            string hash = BitConverter.ToString(sha.Hash).Replace("-", "");
            return string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase) ? null : "Контрольная сумма не сошлась";
        }
    }

    /// <summary>
    /// Folders treated as the game's even without an inventory; uninstall takes every file inside
    /// them and then prunes them.
    /// </summary>
    private static readonly string[] LegacyFolders = { "Pirates_Data", "MonoBleedingEdge", ".launcher-update", "D3D12" };
    /// <summary>
    /// Names always added to the uninstall set, whether or not they exist.
    /// </summary>
    private static readonly string[] LegacyFiles = { "Pirates.exe", "PiratesLauncher.exe", "UnityPlayer.dll",
        "GameAssembly.dll", "UnityCrashHandler64.exe", "WinPixEventRuntime.dll", "baselib.dll", "build-id.txt",
        Inventory };

    /// <summary>
    /// Depth-first, so a chain of empty folders a\b\c collapses in one call, root included.
    /// Reparse-point subfolders are not entered and, being entries, keep their parent from being
    /// deleted.
    /// </summary>
    private static void RemoveEmptyDirectories(string root)
    {
        foreach (string dir in Directory.GetDirectories(root))
        {
            if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) == 0) RemoveEmptyDirectories(dir);
        }
        if (Directory.GetFileSystemEntries(root).Length == 0) Directory.Delete(root);
    }

    // Builds the uninstall set from the inventory and the known game files and folders.
    // Anything else in the game folder is preserved.
    public static List<string> OwnedFiles(string root)
    {
        root = Path.GetFullPath(root);
        // A folder lacking Pirates.exe or Pirates_Data makes uninstall throw before anything is
        // collected.
        if (!File.Exists(Child(root, "Pirates.exe")) || !Directory.Exists(Child(root, "Pirates_Data")))
            throw new IOException("В выбранной папке не найдена установленная игра");
        HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string inventory = Child(root, Inventory);
        // Each inventory line passes through Child, so a line that escapes the folder or crosses a
        // link makes the whole call throw.
        if (File.Exists(inventory)) foreach (string line in File.ReadAllLines(inventory))
            files.Add(Child(root, line));
        foreach (string name in LegacyFiles) files.Add(Child(root, name));
        foreach (string folder in LegacyFolders)
        {
            string dir = Child(root, folder);
            if (Directory.Exists(dir)) CollectOwned(root, dir, files);
        }
        // Deduplicated case-insensitively; the list may include paths that do not exist.
        return new List<string>(files);
    }

    /// <summary>
    /// Adds each file under dir as a full path re-checked through Child, and checks each subfolder
    /// through Child before descending, which throws on a reparse point.
    /// </summary>
    private static void CollectOwned(string root, string dir, HashSet<string> files)
    {
        string rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (string file in Directory.GetFiles(dir))
            files.Add(Child(root, file.Substring(rootPrefix.Length)));
        foreach (string sub in Directory.GetDirectories(dir))
        {
            Child(root, sub.Substring(rootPrefix.Length));
            CollectOwned(root, sub, files);
        }
    }

    public static void RemoveOwned(string root, string runningExe)
    {
        // OwnedFiles throws on a folder that is not an install, so nothing is deleted then.
        var owned = OwnedFiles(root);
        // The running launcher is skipped here; RemoveRunningLauncher can remove it after this
        // process exits.
        foreach (string file in owned)
            if (!string.Equals(file, runningExe, StringComparison.OrdinalIgnoreCase) && File.Exists(file))
                File.Delete(file);
        // Only empty directories under the known folders are removed afterwards; folders still
        // holding other files remain.
        foreach (string folder in LegacyFolders)
        {
            string dir = Child(root, folder);
            if (Directory.Exists(dir)) RemoveEmptyDirectories(dir);
        }
    }

    /// <summary>
    /// Wraps a value as a PowerShell single-quoted literal, escaping a quote by doubling it: it's
    /// becomes 'it''s'. Nothing inside such a literal is expanded.
    /// </summary>
    private static string PS(string value) { return "'" + value.Replace("'", "''") + "'"; }

    // After this process exits, a helper deletes the running launcher and removes
    // the game folder only if it is empty.
    public static void RemoveRunningLauncher(string root, string running)
    {
        root = Path.GetFullPath(root);
        running = Path.GetFullPath(running);
        // The script waits for this process ID, pauses 400 ms, deletes the launcher, then deletes
        // the game folder only when it has no entries, hidden ones counted via -Force. With
        // ErrorActionPreference Stop, a failed launcher deletion ends the script before the folder
        // step.
        string command =
            "$ErrorActionPreference='Stop'; $pidToWait=" + Process.GetCurrentProcess().Id +
            "; Wait-Process -Id $pidToWait -ErrorAction SilentlyContinue; Start-Sleep -Milliseconds 400; " +
            "Remove-Item -LiteralPath " + PS(running) + " -Force; $gamePath=" + PS(root) +
            "; if((Test-Path -LiteralPath $gamePath) -and @(Get-ChildItem -LiteralPath $gamePath -Force).Count -eq 0){Remove-Item -LiteralPath $gamePath}";
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no further quoting. The helper starts hidden and is not waited on.
        Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " +
            Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command)))
        { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
    }

    /// <summary>
    /// One reversible step: Path is the target file, Backup where its previous copy went, Added
    /// whether a new file was placed at Path.
    /// </summary>
    private sealed class Change { public string Path, Backup; public bool Added; }
}
public static class FastDownload {
    public static void Run(Uri uri, string path, long size, CancellationToken token,
        Action<long, long> progress)
    {
        // Passes the download straight to DownloadTransport.Run with the final argument null.
        DownloadTransport.Run(uri, path, size, token, progress, null);
    }
}
/// <summary>
/// Deserialized update index: format number, the build it describes and the game files; Validate
/// checks it before use.
/// </summary>
[DataContract]
public sealed class PcFileIndex
{
    [DataMember] public int format;
    [DataMember] public string build;
    [DataMember] public PcFile[] files;
}

/// <summary>
/// One game file: forward-slash relative path, expected size and lowercase SHA-256, plus the zip
/// blob that carries it.
/// </summary>
[DataContract]
public sealed class PcFile
{
    [DataMember] public string path;
    [DataMember] public long size;
    [DataMember] public string sha256;
    [DataMember] public RemoteFile blob;
}

public static class IncrementalInstall
{
    /// <summary>
    /// 12 GiB, the cap on one file's size and on the sum of declared sizes.
    /// </summary>
    private const long MaxExpanded = 12L*1024*1024*1024;

    /// <summary>
    /// Throws an IOException on the first problem; returns normally when the index fits build and
    /// target. Apply calls it again with the index's own build, so there the build test always
    /// passes.
    /// </summary>
    public static void Validate(PcFileIndex index, string build, string target)
    {
        // Format must be 1, the build must match, and the file count must be 3 to 10000.
        if (index == null || index.format != 1 || index.build != build ||
            index.files == null || index.files.Length < 3 || index.files.Length > 10000)
            throw new IOException("Некорректный список файлов обновления");
        long declared = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in index.files)
        {
            if (file == null || string.IsNullOrEmpty(file.path) || file.path.Length > 220 ||
                file.path.Contains("\\"))
                throw new IOException("Некорректный путь файла");
            foreach (string component in file.path.Split('/'))
            {
                // Device names are matched on the part before the first dot: com1.txt gives COM1
                // and is refused, while console.txt gives CONSOLE and passes.
                string device = component.Split('.')[0].ToUpperInvariant();
                // Rejecting empty components also excludes leading, trailing and doubled slashes,
                // as in a//b.
                if (string.IsNullOrEmpty(component) || component == "." || component == ".." ||
                    component.EndsWith(".") || component.EndsWith(" ") ||
                    component.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    device == "CON" || device == "PRN" || device == "AUX" || device == "NUL" ||
                    Regex.IsMatch(device, "^(COM|LPT)[0-9]$"))
                    throw new IOException("Недопустимый путь в списке обновления");
            }
            SafeInstall.Child(target, file.path);
            // Paths starting with .launcher-update (a prefix match) and the inventory name are
            // reserved, and seen.Add catches duplicates case-insensitively. The blob file name
            // must be exactly pcf- plus the blob hash plus .zip, tying the cache name to its
            // content hash.
            if (file.path.StartsWith(".launcher-update", StringComparison.OrdinalIgnoreCase) ||
                file.path.Equals(SafeInstall.Inventory, StringComparison.OrdinalIgnoreCase) ||
                !seen.Add(file.path) || file.size < 0 || file.size > MaxExpanded || !HashValid(file.sha256) ||
                file.blob == null || !ReleaseTrust.FileValid(file.blob.file, file.blob.size, file.blob.sha256, ".zip") ||
                file.blob.file != "pcf-" + file.blob.sha256 + ".zip")
                throw new IOException("Некорректное описание файла");
            declared += file.size;
            if (declared > MaxExpanded) throw new IOException("Пакет обновления слишком велик");
        }
        // No path may also be a folder of another: with a/b listed, a/b/c fails because its prefix
        // a/b is a file. Every prefix up to each slash is checked.
        foreach (string path in seen)
        {
            int slash = path.IndexOf('/');
            while (slash >= 0)
            {
                if (seen.Contains(path.Substring(0, slash))) throw new IOException("Конфликт путей файлов");
                slash = path.IndexOf('/', slash + 1);
            }
        }
        foreach (string required in new[] { "Pirates.exe", "UnityPlayer.dll", "build-id.txt" })
            if (!seen.Contains(required)) throw new IOException("Неполный список файлов игры: " + required);
    }

    private static bool HashValid(string value)
    {
        // Accepts exactly 64 lowercase hex digits; uppercase is refused.
        return value != null && Regex.IsMatch(value, "^[0-9a-f]{64}$");
    }

    /// <summary>
    /// Returns entries whose installed copy is missing, wrongly sized or differently hashed, in
    /// index order; each present file of the right size is fully hashed.
    /// </summary>
    public static List<PcFile> Changed(PcFileIndex index, string target, CancellationToken token)
    {
        var changed = new List<PcFile>();
        foreach (var file in index.files)
        {
            token.ThrowIfCancellationRequested();
            if (SafeInstall.Verify(SafeInstall.Child(target, file.path), file.size, file.sha256, token) != null)
                changed.Add(file);
        }
        return changed;
    }

    public static int Run(VersionFile release, string target, string cache, string running,
        CancellationToken token, Action<string> status, Action<long, long> progress, Action beforeCommit)
    {
        // The index descriptor must pass ReleaseTrust.FileValid as .json and be at most 2 MiB.
        if (release.pcFiles == null || !ReleaseTrust.FileValid(release.pcFiles.file, release.pcFiles.size,
            release.pcFiles.sha256, ".json") || release.pcFiles.size > 2*1024*1024)
            throw new IOException("Некорректный индекс обновления");
        string indexPath = Path.Combine(cache, release.pcFiles.sha256 + ".json");
        // Fetch verifies size and hash, so the index is parsed only from bytes matching the
        // release.
        Fetch(release.pcFiles, indexPath, token, (a, b) => { });
        var index = Json.Parse<PcFileIndex>(File.ReadAllText(indexPath));
        Validate(index, release.build, target);
        status("Проверяем установленные файлы…");
        var changed = Changed(index, target, token);
        long total = 0, already = 0;
        var unique = new Dictionary<string, RemoteFile>();
        // Files may share a blob; each blob is fetched and counted once. Two files on blob A (10
        // MB) and one on B (5 MB) give total 15 MB.
        foreach (var file in changed) if (!unique.ContainsKey(file.blob.file)) { unique.Add(file.blob.file, file.blob); total += file.blob.size; }
        status("Изменено файлов: " + changed.Count + " из " + index.files.Length +
            ". Загрузка: " + (total/1048576.0).ToString("0.0") + " МБ.");
        foreach (var item in unique)
        {
            string blobPath = Path.Combine(cache, item.Key);
            // Progress is offset by finished blobs: 2 MB into B after A reports 12 of 15 MB.
            Fetch(item.Value, blobPath, token, (done, size) => progress(already + done, total));
            already += item.Value.size;
        }
        status("Применяем проверенные файлы…");
        // Runs after every download is verified and before any file in target is touched.
        beforeCommit();
        int count = Apply(index, changed, target, cache, running, token, null);
        // Cache files are cleared only after a successful apply; an exception skips this and
        // leaves verified downloads cached.
        foreach (var item in unique) DownloadTransport.Clear(Path.Combine(cache, item.Key));
        DownloadTransport.Clear(indexPath);
        return count;
    }

    /// <summary>
    /// At most two attempts: each downloads and verifies; a mismatch clears the file and retries,
    /// and a second mismatch throws the verification message. Exceptions from the download itself
    /// are not retried.
    /// </summary>
    private static void Fetch(RemoteFile file, string path, CancellationToken token, Action<long,long> progress)
    {
        for (int i = 0; i < 2; i++)
        {
            FastDownload.Run(new Uri("https://storage.example/download/" + Uri.EscapeDataString(file.file)), path,
                file.size, token, progress);
            string error = SafeInstall.Verify(path, file.size, file.sha256, token);
            if (error == null) return;
            DownloadTransport.Clear(path);
            if (i == 1) throw new IOException(error);
        }
    }

    /// <summary>
    /// Stages each changed file from its cached blob, then commits with backups as Extract does,
    /// returning the changed count. Unchanged files stay untouched, but the inventory is rewritten
    /// with every index path.
    /// </summary>
    public static int Apply(PcFileIndex index, List<PcFile> changed, string target, string cache,
        string running, CancellationToken token, Action<int> committed)
    {
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        Validate(index, index.build, target);
        string parent = Path.GetDirectoryName(target);
        if (string.IsNullOrEmpty(parent)) throw new IOException("Выберите отдельную папку игры");
        SafeInstall.Child(parent, Path.GetFileName(target));
        string stage = Path.Combine(parent, ".pirates-stage-" + Guid.NewGuid().ToString("N"));
        string content = Path.Combine(stage, "content");
        string backup = Path.Combine(stage, "backup");
        var changes = new List<Change>();
        bool keepBackup = false;
        try
        {
            Directory.CreateDirectory(content); Directory.CreateDirectory(backup);
            foreach (var file in changed)
            {
                token.ThrowIfCancellationRequested();
                string blob = Path.Combine(cache, file.blob.file);
                // The cached blob is verified again right before use and the extracted file after,
                // so a changed cache file is caught.
                string check = SafeInstall.Verify(blob, file.blob.size, file.blob.sha256, token);
                if (check != null) throw new IOException(check);
                string staged = SafeInstall.Child(content, file.path);
                Directory.CreateDirectory(Path.GetDirectoryName(staged));
                using (var archive = ZipFile.OpenRead(blob))
                {
                    // A blob must hold exactly one entry named content whose declared length
                    // equals the file's size.
                    if (archive.Entries.Count != 1 || archive.Entries[0].FullName != "content" ||
                        archive.Entries[0].Length != file.size)
                        throw new IOException("Повреждён пакет файла");
                    using (var input = archive.Entries[0].Open())
                    using (var output = new FileStream(staged, FileMode.CreateNew))
                        SafeInstall.Copy(input, output, token, null);
                }
                check = SafeInstall.Verify(staged, file.size, file.sha256, token);
                if (check != null) throw new IOException(check);
            }
            var desired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var relatives = new List<string>();
            // desired covers all index paths, not just changed ones, so unchanged files stay
            // listed and are never moved out as stale.
            foreach (var file in index.files) { relatives.Add(file.path); desired.Add(SafeInstall.Child(target, file.path)); }
            var old = new List<string>();
            string inventory = SafeInstall.Child(target, SafeInstall.Inventory);
            if (File.Exists(inventory)) foreach (string line in File.ReadAllLines(inventory))
            {
                string path = SafeInstall.Child(target, line);
                // A path listed twice in the inventory is queued only once, so it is not moved a
                // second time.
                if (!desired.Contains(path) && !path.Equals(running, StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(path) && !old.Contains(path)) old.Add(path);
            }
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(target);
            foreach (string path in old)
            {
                token.ThrowIfCancellationRequested();
                var change = new Change { Path = path, Backup = Path.Combine(backup, changes.Count.ToString()) };
                changes.Add(change);
                File.Move(path, change.Backup);
            }
            var installChanged = new List<PcFile>(changed);
            // Only build-id.txt compares greater, so it moves after every other changed file and
            // just before the inventory; the order of the rest is not preserved.
            installChanged.Sort((a, b) => (a.path == "build-id.txt").CompareTo(b.path == "build-id.txt"));
            for (int i = 0; i <= installChanged.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                string src, dest;
                if (i == installChanged.Count)
                {
                    src = Path.Combine(stage, SafeInstall.Inventory);
                    dest = inventory;
                    File.WriteAllLines(src, relatives.ToArray());
                }
                else
                {
                    string relative = installChanged[i].path;
                    src = SafeInstall.Child(content, relative);
                    dest = SafeInstall.Child(target, relative);
                    // A new launcher that would replace the running executable goes to
                    // .launcher-update instead, and that path joins the inventory before the final
                    // step writes it. The staged source keeps its original path.
                    if (relative.Equals("PiratesLauncher.exe", StringComparison.OrdinalIgnoreCase) &&
                        dest.Equals(running, StringComparison.OrdinalIgnoreCase))
                    { relative = ".launcher-update/PiratesLauncher.exe"; dest = SafeInstall.Child(target, relative); relatives.Add(relative); }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                var change = new Change { Path = dest, Backup = Path.Combine(backup, changes.Count.ToString()) };
                changes.Add(change);
                if (File.Exists(dest)) File.Move(dest, change.Backup);
                File.Move(src, dest); change.Added = true;
                if (committed != null) committed(i);
            }
            token.ThrowIfCancellationRequested();
            Game.PrepareScreenshots(target);
            // Returns the changed-file count; the inventory is not counted.
            return changed.Count;
        }
        catch
        {
            // Same rollback as Extract: reverse order, placed files deleted, backups restored,
            // failures keep the backup folder.
            for (int i = changes.Count - 1; i >= 0; i--)
            {
                var change = changes[i];
                try { if (change.Added && File.Exists(change.Path)) File.Delete(change.Path);
                    if (File.Exists(change.Backup)) File.Move(change.Backup, change.Path); }
                catch { keepBackup = true; }
            }
            if (keepBackup) throw new IOException("Не удалось полностью восстановить файлы. Резервная копия: " + backup);
            throw;
        }
        finally
        {
            // Unlike Extract, no empty folders are pruned here.
            if (!keepBackup && Directory.Exists(stage)) { try { Directory.Delete(stage, true); } catch { } }
        }
    }

    private sealed class Change { public string Path, Backup; public bool Added; }
}
public static class GameLaunch
{
    public static string LogDirectory { get {
        // Built on each access under local application data; the folder is not created here.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Pirates", "LaunchLogs");
    } }

    /// <summary>
    /// Returns a message for the first problem, or null when Windows is 64-bit and all five listed
    /// files exist under directory.
    /// </summary>
    public static string Validate(string directory)
    {
        if (!Environment.Is64BitOperatingSystem) return "Игра требует 64-разрядную Windows.";
        foreach (string required in new[] {
            "Pirates.exe", "UnityPlayer.dll", "MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll",
            "Pirates_Data/globalgamemanagers", "Pirates_Data/Managed/Assembly-CSharp.dll" })
            if (!File.Exists(Path.Combine(directory, required)))
                return "Установка игры неполная: отсутствует " + required +
                    ".\nПовторно установите игру через лаунчер. EXE нужно запускать вместе со всей папкой игры.";
        return null;
    }

    public static string Explain(int code)
    {
        // The cast to uint lets negative exit codes match the hexadecimal cases: 0xC0000005
        // arrives as -1073741819. Other codes get the generic message.
        switch ((uint)code)
        {
            case 0:
                return "Процесс закрыт без кода ошибки. Причину поможет определить журнал Player.";
            case 0xC0000005:
                return "Произошёл сбой доступа к памяти. Для определения причины нужен журнал Player и данные видеокарты.";
            case 0xC000007B:
                return "Windows не смогла загрузить библиотеку нужной разрядности. Нужна полная 64-разрядная сборка.";
            case 0xC0000135:
                return "Windows не нашла необходимую библиотеку. Проверьте полноту установки игры.";
            default:
                return "Не удалось завершить запуск. Передайте разработчику код и журнал Player из этой папки.";
        }
    }
}
