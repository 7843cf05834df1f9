/*
 * Main starts the launcher and picks one of three modes from its arguments: a console self-test, a
 * helper mode that swaps in a new launcher exe, or normal start. Normal start enables TLS, then
 * SelfUpdate looks for a staged launcher. If one is staged, SelfUpdate copies the running exe to
 * the temp folder and starts that copy with --apply-launcher, the Base64-encoded folder and its
 * own process id, and Main exits. The copy waits for the parent to exit, overwrites the exe,
 * deletes the staged file and starts the launcher again. Otherwise the window runs. SelfTest
 * checks JSON parsing, game lookup, hash checks, unpacking, install rollback and launch readiness,
 * TransferRate formats download speed, and DesktopLink writes a desktop shortcut through the shell
 * link COM interface.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

// Лаунчер игры «Пираты: Кровь и золото».
//
// Назначение: один человек, один клик. Лаунчер сам узнаёт о новых сборках,
// скачивает ровно то, что требует проверка подлинности, оставляет на рабочем
// столе ярлык и запускает игру. Пользователь не видит папок, версий и
// слов «архив», «сервер», «хеш».

public static class App
{
    /// <summary>
    /// The launcher file name that SelfUpdate and ApplyLauncher both use to build the live exe path
    /// and the staged copy path.
    /// </summary>
    const string SelfName = "PiratesLauncher.exe";

    /// <summary>
    /// Windows Forms needs a single-threaded apartment, and so does the shell link COM object that
    /// DesktopLink creates.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Only the first argument is checked, so extra arguments after -selftest are ignored.
        if (args.Length > 0 && args[0] == "-selftest")
        {
            return SelfTest.Run();
        }
        // This is the exact argument shape that SelfUpdate passes to the temp helper copy: folder
        // in Base64, then the parent process id.
        if (args.Length == 3 && args[0] == "--apply-launcher")
        {
            return ApplyLauncher(args[1], args[2]);
        }
        try
        {
            // SecurityProtocolType.Tls12 без упоминания Tls13: .NET 4.0 в Windows 7
            // такого имени не знает, и до запуска окна даже не доходило.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | (SecurityProtocolType)0x3000;
        }
        catch
        {
            // This runs if the combined protocol value is rejected. Any failure here is swallowed
            // too, so the window still opens with the default protocols.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
        }

        // This folder serves as the install root for self-update and is also handed to the form.
        string dir = Path.GetDirectoryName(Application.ExecutablePath);
        // True means a helper process now owns the exe replacement, so this process must exit
        // without showing a window and release its file lock.
        if (SelfUpdate(dir))
        {
            return 0;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherForm(dir));
        return 0;
    }

    // Свежий лаунчер откладывается в служебную папку, а заменяет им текущий exe
    // копия во временной папке, когда этот процесс завершится.
    public static bool SelfUpdate(string dir)
    {
        // The update only runs when the running exe is PiratesLauncher.exe inside dir, with full
        // paths compared case-insensitively. The temp helper has a GUID-based name, so it never
        // starts another update itself.
        string current = Path.Combine(dir, SelfName);
        if (!string.Equals(Path.GetFullPath(current), Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        string staged = Path.Combine(dir, ".launcher-update", SelfName);
        string newExe = current + ".new";
        try
        {
            // A leftover PiratesLauncher.exe.new next to the exe is moved into .launcher-update
            // first. This way both staging layouts end up in the one place the helper reads.
            if (File.Exists(newExe))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(staged));
                File.Copy(newExe, staged, true);
                File.Delete(newExe);
            }
            // If nothing is staged, there is nothing to apply and normal startup continues.
            if (!File.Exists(staged))
            {
                return false;
            }

            // The GUID in "N" format gives each run its own helper name, so an earlier helper
            // still in temp is not overwritten.
            string helper = Path.Combine(Path.GetTempPath(), "pirates-launcher-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Application.ExecutablePath, helper);
            // Base64 of the UTF-8 full path contains no spaces or quotes. A folder such as
            // "C:\Игры\Pirates" therefore passes as one argument with no quoting.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFullPath(dir)));
            // The helper gets this process id so it can wait for this exe to unlock before copying
            // over it.
            ProcessStartInfo start = new ProcessStartInfo(helper, "--apply-launcher " + encoded + " " + Process.GetCurrentProcess().Id);
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            // The helper is not waited on; returning true makes Main exit right away.
            Process.Start(start);
            return true;
        }
        catch
        {
            // Any failure while staging or starting the helper leaves the current exe in use, and
            // the normal window opens.
            return false;
        }
    }

    /// <summary>
    /// Exit codes: 0 means replaced and restarted. 1 means bad arguments, no staged file, or an
    /// unexpected error. 2 means the parent was still running after 30 seconds. 3 means the copy
    /// kept failing.
    /// </summary>
    static int ApplyLauncher(string encoded, string parent)
    {
        try
        {
            string dir = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            string current = Path.Combine(dir, SelfName);
            string staged = Path.Combine(dir, ".launcher-update", SelfName);
            int pid;
            if (!int.TryParse(parent, out pid) || !File.Exists(staged))
            {
                return 1;
            }
            try
            {
                // GetProcessById throws ArgumentException when the process is already gone, so the
                // empty catch treats that as already exited.
                using (Process old = Process.GetProcessById(pid)) { if (!old.WaitForExit(30000)) { return 2; } }
            }
            catch (ArgumentException)
            {
            }

            bool copied = false;
            // The exe can stay locked for a moment after its process ends. Up to 40 tries with 250
            // ms pauses gives about 10 seconds. Only IOException is retried; other errors reach
            // the outer catch and return 1.
            for (int i = 0; i < 40; i++)
            {
                try
                {
                    File.Copy(staged, current, true);
                    copied = true;
                    break;
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(250);
                }
            }
            if (!copied)
            {
                return 3;
            }
            // The staged file is removed only after a successful copy, so a failed copy leaves it
            // for the next start to retry.
            File.Delete(staged);
            // A non-recursive delete only removes an empty folder; the IOException for a non-empty
            // one is ignored.
            try { Directory.Delete(Path.GetDirectoryName(staged), false); } catch (IOException) { }
            // The replaced launcher starts in its own folder. It finds no staged file, so it skips
            // SelfUpdate and opens the window.
            Process.Start(new ProcessStartInfo(current) { WorkingDirectory = dir, UseShellExecute = false });
            return 0;
        }
        catch
        {
            return 1;
        }
    }
}

// ---------------------------------------------------------------------------
// Самопроверка без человека рядом (лаунчер -selftest).
// ---------------------------------------------------------------------------

public static class SelfTest
{
    /// <summary>
    /// The same file name as App.SelfName, used as the launcher name the unpack and install checks
    /// pass in.
    /// </summary>
    const string SelfName = "PiratesLauncher.exe";

    /// <summary>
    /// Counts failed checks across the whole run; Run turns it into the process exit code.
    /// </summary>
    static int bad;

    // Лаунчер — программа окна, своей консоли у неё нет: подключаемся к консоли
    // того, кто запустил самопроверку.
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern bool AttachConsole(int pid);

    /// <summary>
    /// The shared assertion. It prints a line and counts failures. Run also hands it to the other
    /// test classes as a callback, so every group adds to one counter.
    /// </summary>
    static void Ok(string what, bool cond, string detail)
    {
        Console.WriteLine((cond ? "  ХОРОШО: " : "  ПЛОХО:  ") + what + (detail != null ? " — " + detail : ""));
        if (!cond) bad++;
    }

    public static int Run()
    {
        // -1 attaches to the parent's console. Failures are ignored so the checks still run when
        // there is no console to attach to.
        try { AttachConsole(-1); } catch { }
        // UTF-8 output keeps the Cyrillic check names readable in the attached console.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
        Console.WriteLine("Самопроверка лаунчера");

        JsonChecks();
        PathChecks();
        VerifyChecks();
        ExtractChecks();
        InstallerChecks();
        IncrementalTests.Run(Ok);
        DownloadTests.Run(Ok);
        ReleaseTrustTests.Run(Ok);
        StartupChecks();

        Console.WriteLine(bad == 0 ? "ХОРОШО: всё сошлось" : "ПЛОХО: не сошлось " + bad);
        // Exit code 0 only when no check failed, 1 otherwise, so scripts can test the result.
        return bad == 0 ? 0 : 1;
    }

    // --- готовность игры к запуску ------------------------------------------

    static void StartupChecks()
    {
        // Builds a minimal game layout file by file, checking that Validate reports the empty
        // folder, passes the full layout, and names the missing UnityPlayer.dll.
        string tmp = Temp();
        try
        {
            Ok("incomplete game is diagnosed", GameLaunch.Validate(tmp) != null, null);
            string[] files = { "Pirates.exe", "UnityPlayer.dll", "MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll", "Pirates_Data/globalgamemanagers", "Pirates_Data/Managed/Assembly-CSharp.dll" };
            foreach (string name in files)
            {
                string path = Path.Combine(tmp, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "test fixture");
            }
            // On a 32-bit OS the full-layout and missing-runtime checks pass automatically; they
            // are only enforced on 64-bit Windows.
            Ok("complete layout passes preflight", !Environment.Is64BitOperatingSystem || GameLaunch.Validate(tmp) == null, null);
            File.Delete(Path.Combine(tmp, "UnityPlayer.dll"));
            Ok("missing Unity runtime is named", !Environment.Is64BitOperatingSystem || GameLaunch.Validate(tmp).Contains("UnityPlayer.dll"), null);
            Ok("native startup exit codes explained", GameLaunch.Explain(-1073741515).Contains("библиотеку") && GameLaunch.Explain(0).Contains("без кода ошибки"), null);
        }
        finally { Directory.Delete(tmp, true); }
    }

    // --- разбор ответов сервера -------------------------------------------

    static void JsonChecks()
    {
        // After C# unescaping, the JSON text holds \" and \\. The parser must turn them back into
        // a plain quote and a backslash, as the check at 223 compares.
        string news = "{\"links\":{\"site\":\"https://s\",\"vk\":\"https://v\"}," +
                      "\"news\":[{\"date\":\"01.01.2026\",\"title\":\"Вышла\",\"text\":\"Кавычка \\\" и слэш \\\\ внутри\"}]}";
        NewsFile nf = null;
        try { nf = Json.Parse<NewsFile>(news); } catch (Exception ex) { Console.WriteLine("  " + ex.Message); }
        Ok("новости разобраны", nf != null && nf.news != null && nf.news.Length == 1, null);
        if (nf != null && nf.news != null && nf.news.Length == 1)
        {
            Ok("текст со спецзнаками цел", nf.news[0].text == "Кавычка \" и слэш \\ внутри", nf.news[0].text);
            Ok("ссылки взяты", nf.links != null && nf.links.vk == "https://v", null);
        }
        string ver = "{\"build\":\"abc-1\",\"date\":\"2026-09-20 10:00\",\"channel\":\"live\"," +
                     "\"pc\":{\"file\":\"Pirates-PC.zip\",\"size\":123,\"sha256\":\"AA\"}," +
                     "\"apk\":{\"file\":\"pirates.apk\",\"size\":7,\"sha256\":\"bb\"}}";
        VersionFile vf = null;
        try { vf = Json.Parse<VersionFile>(ver); } catch (Exception ex) { Console.WriteLine("  " + ex.Message); }
        // Passing needs Parse to read the whole object, including the nested pc object, and fill
        // build and pc.size.
        Ok("версия разобрана вместе с незнакомым полем", vf != null && vf.build == "abc-1" && vf.pc != null && vf.pc.size == 123, null);
    }

    // --- где лежит игра ---------------------------------------------------

    static void PathChecks()
    {
        // Covers three layouts: Pirates.exe in the given folder, Pirates.exe in its Pirates
        // subfolder, and no game, where Dir defaults to the Pirates subfolder.
        string tmp = Temp();
        try
        {
            Directory.CreateDirectory(Path.Combine(tmp, "a"));
            File.WriteAllText(Path.Combine(tmp, "a", "Pirates.exe"), "x");
            Ok("игра найдена рядом с лаунчером", Game.Dir(Path.Combine(tmp, "a")) == Path.Combine(tmp, "a"), null);

            Directory.CreateDirectory(Path.Combine(tmp, "b", "Pirates"));
            File.WriteAllText(Path.Combine(tmp, "b", "Pirates", "Pirates.exe"), "x");
            Ok("игра найдена в подпапке", Game.Dir(Path.Combine(tmp, "b")) == Path.Combine(tmp, "b", "Pirates"), null);

            Directory.CreateDirectory(Path.Combine(tmp, "c"));
            Ok("без игры ставим в Pirates", Game.Dir(Path.Combine(tmp, "c")) == Path.Combine(tmp, "c", "Pirates"), null);

            // Spaces and CRLF around the build id must be trimmed; a folder without build-id.txt
            // must yield an empty string.
            File.WriteAllText(Path.Combine(tmp, "a", "build-id.txt"), " zzz-1 \r\n");
            Ok("номер сборки прочитан без пробелов", Game.LocalBuild(Path.Combine(tmp, "a")) == "zzz-1", null);
            Ok("нет номера — пустая строка", Game.LocalBuild(Path.Combine(tmp, "c")) == "", null);
        }
        finally { Kill(tmp); }
    }

    // --- сверка суммы ------------------------------------------------------
    // Главная проверка, ради которой лаунчер вообще существует: повреждённый
    // или подменённый файл не должен считаться готовым.

    static void VerifyChecks()
    {
        // Verify returns null when the file is accepted and a message otherwise. The cases cover
        // an uppercase hash, a size mismatch (6 expected, 5 present), one changed byte and a
        // missing file.
        string tmp = Temp();
        try
        {
            string f = Path.Combine(tmp, "a.bin");
            File.WriteAllBytes(f, new byte[] { 1, 2, 3, 4, 5 });
            string good = Hashes.Sha256(f);

            Ok("целый файл принят", Hashes.Verify(f, 5, good) == null, null);
            Ok("сумма в верхнем регистре принята", Hashes.Verify(f, 5, good.ToUpperInvariant()) == null, null);
            Ok("короткий файл отвергнут", Hashes.Verify(f, 6, good) != null, Hashes.Verify(f, 6, good));
            File.WriteAllBytes(f, new byte[] { 1, 2, 3, 4, 9 });
            Ok("подменённый байт отвергнут", Hashes.Verify(f, 5, good) != null, Hashes.Verify(f, 5, good));
            Ok("пропавший файл отвергнут", Hashes.Verify(Path.Combine(tmp, "нет.bin"), 5, good) != null, null);
        }
        finally { Kill(tmp); }
    }

    // --- распаковка игры поверх папки --------------------------------------

    static void ExtractChecks()
    {
        // The archive has a top-level Pirates folder, as the packer sends it, so Extract must
        // strip that root when writing into dest.
        string tmp = Temp();
        try
        {
            // Сборка, как её присылает упаковщик: корень, потом игра.
            string srcRoot = Path.Combine(tmp, "src");
            string src = Path.Combine(srcRoot, "Pirates");
            Directory.CreateDirectory(Path.Combine(src, "Pirates_Data"));
            File.WriteAllText(Path.Combine(src, "Pirates.exe"), "new-exe");
            File.WriteAllText(Path.Combine(src, "build-id.txt"), "new-1");
            File.WriteAllText(Path.Combine(src, "Pirates_Data", "data"), "new-data");
            File.WriteAllText(Path.Combine(src, "PiratesLauncher.exe"), "new-launcher");
            string arc = Path.Combine(tmp, "game.zip");
            ZipFile.CreateFromDirectory(srcRoot, arc);

            // Старая установка со старым лаунчером.
            string dest = Path.Combine(tmp, "game");
            Directory.CreateDirectory(dest);
            File.WriteAllText(Path.Combine(dest, "Pirates.exe"), "old-exe");
            File.WriteAllText(Path.Combine(dest, "PiratesLauncher.exe"), "old-launcher");

            string why;
            // Passing dest's own launcher path as the running launcher makes Extract stage the new
            // launcher in .launcher-update instead of overwriting the live one. n must be 4
            // because the staged launcher counts too.
            int n = Unpack.Extract(arc, dest, SelfName, out why, Path.Combine(dest, SelfName));
            Ok("архив распакован", why == null && n == 4, why ?? ("файлов " + n));
            Ok("игра переписана", File.ReadAllText(Path.Combine(dest, "Pirates.exe")) == "new-exe", null);
            Ok("вложенные папки на месте", File.Exists(Path.Combine(dest, "Pirates_Data", "data")), null);
            Ok("номер сборки обновлён", Game.LocalBuild(dest) == "new-1", null);
            Ok("работающий лаунчер не тронут", File.ReadAllText(Path.Combine(dest, "PiratesLauncher.exe")) == "old-launcher", null);
            Ok("новый лаунчер отложен в отдельную служебную папку", File.Exists(Path.Combine(dest, ".launcher-update", SelfName)) && File.ReadAllText(Path.Combine(dest, ".launcher-update", SelfName)) == "new-launcher", null);

            // Чистая установка: SelfName не запущен, поэтому попадает в обычный
            // файл установки. Это отдельный случай от отложенного лаунчера.
            string install = Path.Combine(tmp, "fresh-install");
            string installWhy;
            // With no running launcher path, the archive's launcher is written in place as a
            // normal file.
            Unpack.Extract(arc, install, SelfName, out installWhy, null);
            Ok("чистая установка: лаунчер имеет расширение exe", installWhy == null && File.Exists(Path.Combine(install, SelfName)) && !File.Exists(Path.Combine(install, SelfName + ".new")), installWhy);
            Ok("при обновлении нет exe.new", !File.Exists(Path.Combine(dest, SelfName + ".new")), null);

            // Чужой архив не должен ничего создать в рабочей папке.
            string junkRoot = Path.Combine(tmp, "junk");
            Directory.CreateDirectory(junkRoot);
            File.WriteAllText(Path.Combine(junkRoot, "readme.txt"), "не игра");
            string junk = Path.Combine(tmp, "junk.zip");
            ZipFile.CreateFromDirectory(junkRoot, junk);
            string why2;
            // An archive without the game must return 0 with a reason and must not even create the
            // target folder.
            int n2 = Unpack.Extract(junk, Path.Combine(tmp, "game2"), SelfName, out why2, null);
            Ok("чужой архив отвергнут", n2 == 0 && why2 != null, why2);
            Ok("чужой архив ничего не создал", !Directory.Exists(Path.Combine(tmp, "game2")), null);
        }
        finally { Kill(tmp); }
    }

    static void InstallerChecks()
    {
        string tmp = Temp();
        try
        {
            string srcRoot = Path.Combine(tmp, "source");
            string src = Path.Combine(srcRoot, "Pirates");
            Directory.CreateDirectory(Path.Combine(src, "Pirates_Data"));
            File.WriteAllText(Path.Combine(src, "Pirates.exe"), "new");
            File.WriteAllText(Path.Combine(src, "Pirates_Data", "data"), "new-data");
            string arc = Path.Combine(tmp, "files.zip");
            ZipFile.CreateFromDirectory(srcRoot, arc);

            string dest = Path.Combine(tmp, "installed");
            Directory.CreateDirectory(Path.Combine(dest, "Pirates_Data"));
            File.WriteAllText(Path.Combine(dest, "Pirates.exe"), "old");
            File.WriteAllText(Path.Combine(dest, "Pirates_Data", "data"), "old-data");
            File.WriteAllText(Path.Combine(dest, "my-document.txt"), "personal");

            bool cancelled = false;
            using (System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource())
            {
                try
                {
                    // The progress callback cancels on its first report. The check at 364 needs
                    // OperationCanceledException and both replaced files back at their old
                    // contents.
                    SafeInstall.Extract(arc, dest, SelfName, Application.ExecutablePath, cancel.Token, delegate(int percent) { cancel.Cancel(); });
                }
                catch (OperationCanceledException) { cancelled = true; }
                Ok("отмена во время установки откатывает замену файлов", cancelled && File.ReadAllText(Path.Combine(dest, "Pirates.exe")) == "old" && File.ReadAllText(Path.Combine(dest, "Pirates_Data", "data")) == "old-data", null);
            }

            bool escaped = false;
            // A relative path climbing out of dest must raise IOException rather than resolve
            // outside it.
            try { SafeInstall.Child(dest, @"..\outside.txt"); } catch (IOException) { escaped = true; }
            Ok("путь наружу отвергнут", escaped, null);

            SafeInstall.Extract(arc, dest, SelfName, Application.ExecutablePath, System.Threading.CancellationToken.None, null);
            // Removal after a fresh install must delete the game files and folders but keep
            // my-document.txt, which did not come from the archive.
            SafeInstall.RemoveOwned(dest, Application.ExecutablePath);
            Ok("удаление убирает игру и сохраняет посторонние файлы", !File.Exists(Path.Combine(dest, "Pirates.exe")) && !Directory.Exists(Path.Combine(dest, "Pirates_Data")) && File.Exists(Path.Combine(dest, "my-document.txt")), null);

            using (System.Threading.CancellationTokenSource outdated = new System.Threading.CancellationTokenSource())
            {
                // The token is cancelled before Verify starts, so Verify must throw even though
                // the size and hash are correct.
                outdated.Cancel();
                bool cancelledCheck = false;
                try { SafeInstall.Verify(arc, new FileInfo(arc).Length, Hashes.Sha256(arc), outdated.Token); }
                catch (OperationCanceledException) { cancelledCheck = true; }
                Ok("проверка отменяется вместе с окном проверки", cancelledCheck, null);
            }
        }
        finally { Kill(tmp); }
    }

    /// <summary>
    /// Each call gets its own GUID-named folder, so groups and parallel runs do not share files.
    /// </summary>
    static string Temp()
    {
        string d = Path.Combine(Path.GetTempPath(), "pirates-launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Cleanup is best-effort: delete errors are swallowed so a locked file cannot turn a passing
    /// run into a crash.
    /// </summary>
    static void Kill(string p) { try { Directory.Delete(p, true); } catch { } }
}

// ---------------------------------------------------------------------------
// Скорость загрузки для строки состояния.
// ---------------------------------------------------------------------------

internal static class TransferRate
{
    /// <summary>
    /// NaN, infinity and negative input all show as zero. Below 1 MiB the speed shows in whole KB,
    /// so 512000 gives "500 КБ/с" and 1048575 gives "1024 КБ/с". From 1 MiB up it shows in MB with
    /// one decimal, so 2621440 gives "2.5 МБ/с". Invariant culture keeps the dot as the separator.
    /// </summary>
    public static string Format(double bytes)
    {
        if (double.IsNaN(bytes) || double.IsInfinity(bytes) || bytes < 0)
        {
            bytes = 0;
        }
        if (bytes < 1024.0 * 1024.0)
        {
            return (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " КБ/с";
        }
        return (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " МБ/с";
    }
}

// ---------------------------------------------------------------------------
// Ярлык на рабочем столе.
// ---------------------------------------------------------------------------

internal static partial class DesktopLink
{
    /// <summary>
    /// The shortcut points at the launcher when one is installed, so starting from the desktop goes
    /// through updates; otherwise it points at Pirates.exe. The icon is taken from Pirates.exe
    /// either way, and the working directory is the game folder.
    /// </summary>
    public static void Create(string game, string desktop)
    {
        ShellLink link = new ShellLink();
        try
        {
            IShellLinkW shell = (IShellLinkW)link;
            string target = Path.Combine(game, "PiratesLauncher.exe");
            if (!File.Exists(target))
            {
                target = Path.Combine(game, "Pirates.exe");
            }
            shell.SetPath(target);
            shell.SetWorkingDirectory(game);
            shell.SetDescription("Пираты: Кровь и золото");
            shell.SetIconLocation(Path.Combine(game, "Pirates.exe"), 0);
            shell.SetShowCmd(1);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(Path.Combine(desktop, "Пираты — Кровь и золото.lnk"), true);
        }
        finally
        {
            // Runs even when a setter or Save throws, so the COM object is never left held by the
            // runtime wrapper.
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>
    /// In a COM import interface the methods must appear in vtable order. Reordering or removing
    /// one, even an unused getter, would make calls such as SetPath land on the wrong slot.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    interface IShellLinkW
    {
        void GetPath(StringBuilder file, int count, IntPtr data, int flags);
        void GetIDList(out IntPtr id);
        void SetIDList(IntPtr id);
        void GetDescription(StringBuilder value, int count);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string value);
        void GetWorkingDirectory(StringBuilder value, int count);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string value);
        void GetArguments(StringBuilder value, int count);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string value);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int cmd);
        void SetShowCmd(int cmd);
        void GetIconLocation(StringBuilder value, int count, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string value, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string value, int flags);
        void Resolve(IntPtr hwnd, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string value);
    }
}
