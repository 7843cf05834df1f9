/*
 * Finds the game: the folder holding Pirates.exe, the install folder remembered under local app
 * data, a suggested first install path and the build id written beside the game. It also declares
 * the data contracts for the server's version and news answers, with a generic parser for them.
 * SHA-256 hashing and thin wrappers hand verification and extraction on to SafeInstall with no
 * cancellation. Extraction failures become a message instead of an exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// ---------------------------------------------------------------------------
// Где лежит игра и какая сборка стоит.
// ---------------------------------------------------------------------------

public static class Game
{
    const string Exe = "Pirates.exe";

    // Игра рядом с лаунчером, иначе его подпапка Pirates.
    public static string Dir(string launcherDir)
    {
        // Returns launcherDir when it holds Pirates.exe itself, otherwise launcherDir\Pirates
        // whether or not that folder exists.
        return Installed(launcherDir) ? launcherDir : Path.Combine(launcherDir, "Pirates");
    }

    public static bool Installed(string dir)
    {
        return File.Exists(Path.Combine(dir, Exe));
    }

    // Тот самый файл, который удаление игры стирает вместе с локальными данными.
    static string RememberedPath
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PiratesSeaDog", "path.txt"); }
    }

    public static void Remember(string dir)
    {
        // The folder is created first because WriteAllText does not create missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(RememberedPath));
        File.WriteAllText(RememberedPath, dir);
    }

    public static string Remembered()
    {
        // A missing file gives an empty string; Trim drops surrounding whitespace and line breaks.
        return File.Exists(RememberedPath) ? File.ReadAllText(RememberedPath).Trim() : "";
    }

    // Первая установка — в папку пользователя, без прав администратора.
    public static string Suggest()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Pirates");
    }

    public static string LocalBuild(string dir)
    {
        string path = Path.Combine(dir, "build-id.txt");
        // Same rule as Remembered: no file means an empty build id.
        return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
    }

    public static void PrepareScreenshots(string dir)
    {
        // CreateDirectory does nothing when the folder already exists, so this can be called
        // repeatedly.
        Directory.CreateDirectory(Path.Combine(dir, "Screenshots"));
    }
}

// ---------------------------------------------------------------------------
// Ответы сервера.
// ---------------------------------------------------------------------------

public static class Json
{
    // Незнакомые поля пропускаются, испорченный текст бросает исключение.
    public static T Parse<T>(string text)
    {
        using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
        {
            // A serializer is built per call for the requested type; the cast cannot fail because
            // ReadObject returns that type.
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }
}

[DataContract]
public sealed class VersionFile
{
    [DataMember] public string build;
    [DataMember] public string date;
    [DataMember] public long sequence;
    [DataMember] public RemoteFile pc;
    [DataMember] public RemoteFile pcFiles;
    [DataMember] public string signedPayload;
    [DataMember] public string signature;
}

[DataContract]
public sealed class RemoteFile
{
    [DataMember] public string file;
    [DataMember] public long size;
    /// <summary>
    /// Compared with the lowercase hex that Hashes.Sha256 produces.
    /// </summary>
    [DataMember] public string sha256;
}

[DataContract]
public sealed class NewsFile
{
    [DataMember] public NewsLinks links;
    [DataMember] public NewsItem[] news;
}

[DataContract]
public sealed class NewsLinks
{
    [DataMember] public string site;
    [DataMember] public string vk;
}

[DataContract]
public sealed class NewsItem
{
    [DataMember] public string date;
    [DataMember] public string title;
    [DataMember] public string text;
}

// ---------------------------------------------------------------------------
// Сверка и распаковка загруженного.
// ---------------------------------------------------------------------------

public static class Hashes
{
    public static string Sha256(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
        {
            // BitConverter gives "AB-01-…"; removing dashes and lowering yields 64 lowercase hex
            // characters, so bytes 0xAB 0x01 start as "ab01".
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    public static string Verify(string path, long size, string expected)
    {
        // No cancellation token, so the check always runs to completion.
        return SafeInstall.Verify(path, size, expected, CancellationToken.None);
    }
}

public static class Unpack
{
    // Без running ни один файл не считается работающим лаунчером.
    public static int Extract(string zip, string target, string skip, out string why, string running)
    {
        why = null;
        try
        {
            // skip takes effect only when running is given; otherwise null goes through in its
            // place.
            return SafeInstall.Extract(zip, target, running == null ? null : skip, running, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Any failure becomes a zero count with the message in why; why stays null on success.
            why = ex.Message;
            return 0;
        }
    }
}

internal static partial class DesktopLink
{
    // Ярлык оболочки Windows (COM).
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink
    {
    }
}
