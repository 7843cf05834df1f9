/*
 * Exercises IncrementalInstall against a throwaway temporary folder. The test builds a cache of
 * zipped blobs and an old installation, then checks change detection, cancellation rollback,
 * corrupt-blob rejection, cleanup of owned files, the deferred launcher update, repair, path
 * validation, screenshot preservation and a first installation. Each check reports through ok with
 * a name, a pass flag and optional detail, and any unexpected exception becomes one failed report.
 * The steps share folders and one manifest, so each relies on the state the previous step left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

/// <summary>Filesystem-only tests of the incremental installer.</summary>
public static class IncrementalTests {
  public static void Run(Action<string, bool, string> ok) {
    // A new GUID keeps the folders of separate runs apart.
    string temp=Path.Combine(Path.GetTempPath(),"pirates-incremental-test-"+Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(temp);
    try {
      string game=Path.Combine(temp,"game"), cache=Path.Combine(temp,"cache");
      Directory.CreateDirectory(game); Directory.CreateDirectory(cache);
      // The manifest carries new content for the executable, build id and launcher, while the 2
      // MiB engine file and the data file match what the old installation already holds.
      var manifest=new PcFileIndex{format=1,build="test-2",files=new[]{
       Make(cache,"Pirates.exe","new"), Make(cache,"UnityPlayer.dll", new string('a',2<<20)),
       Make(cache,"build-id.txt","test-2"), Make(cache,"PiratesLauncher.exe","new-launcher"),
       Make(cache,"Pirates_Data/unchanged","same")}};
      File.WriteAllText(Path.Combine(game,"Pirates.exe"),"old");
      File.WriteAllText(Path.Combine(game,"UnityPlayer.dll"),new string('a',2<<20));
      File.WriteAllText(Path.Combine(game,"build-id.txt"),"test-1");
      File.WriteAllText(Path.Combine(game,"PiratesLauncher.exe"),"old-launcher");
      Directory.CreateDirectory(Path.Combine(game,"Pirates_Data"));
      File.WriteAllText(Path.Combine(game,"Pirates_Data/unchanged"),"same");
      // obsolete.dll is listed as installed but is absent from the manifest, while personal.txt is
      // in neither list. Later checks expect the first to be removed and the second kept.
      File.WriteAllText(Path.Combine(game,"obsolete.dll"),"old-owned");
      File.WriteAllText(Path.Combine(game,"personal.txt"),"personal");
      File.WriteAllLines(Path.Combine(game,".pirates-installed-files.txt"),new[]{
        "obsolete.dll","Pirates.exe","UnityPlayer.dll","build-id.txt","PiratesLauncher.exe","Pirates_Data/unchanged"});
      IncrementalInstall.Validate(manifest,manifest.build,game);
      var changed=IncrementalInstall.Changed(manifest,game,CancellationToken.None);
      // Only the three files whose content differs should be reported as changed.
      ok("incremental: unchanged large data and engine are not downloaded",changed.Count==3 && !changed.Exists(f=>f.path=="UnityPlayer.dll" || f.path=="Pirates_Data/unchanged"),null);

      bool cancelled=false;
      // The progress callback cancels on its first call. The check expects the old executable,
      // obsolete.dll and the old build id to be back afterwards.
      using(var cancel=new CancellationTokenSource())
        try { IncrementalInstall.Apply(manifest,changed,game,cache,Path.Combine(game,"PiratesLauncher.exe"),cancel.Token,i=>cancel.Cancel()); }
        catch(OperationCanceledException) { cancelled=true; }
      ok("incremental: cancellation restores changed AND removed files", cancelled && File.ReadAllText(Path.Combine(game,"Pirates.exe"))=="old" && File.Exists(Path.Combine(game,"obsolete.dll")) && Game.LocalBuild(game)=="test-1",null);

      // The first changed entry's blob is overwritten with junk, then restored from the backup
      // after the check.
      string compressed=Path.Combine(cache,changed[0].blob.file);
      byte[] backup=File.ReadAllBytes(compressed); File.WriteAllText(compressed,"corrupt");
      bool rejected=false;
      // An empty launcher path means there is no running launcher. An IOException is expected
      // before any game file changes.
      try { IncrementalInstall.Apply(manifest,changed,game,cache,"", CancellationToken.None,null); }
      catch(IOException) { rejected=true; }
      ok("incremental: corrupt compressed file rejected before mutation",rejected && File.ReadAllText(Path.Combine(game,"Pirates.exe"))=="old" && File.Exists(Path.Combine(game,"obsolete.dll")),null);
      File.WriteAllBytes(compressed,backup);
      // The engine file's timestamp is compared after Apply to show the file was not rewritten.
      DateTime unchangedTime=File.GetLastWriteTimeUtc(Path.Combine(game,"UnityPlayer.dll"));
      // Passing the game's own launcher as the running one should stage the new launcher in
      // .launcher-update instead of replacing the running file.
      IncrementalInstall.Apply(manifest,changed,game,cache,Path.Combine(game,"PiratesLauncher.exe"),CancellationToken.None,null);
      ok("incremental: current build, old owned files removed, personal files intact",Game.LocalBuild(game)=="test-2" && !File.Exists(Path.Combine(game,"obsolete.dll")) && File.ReadAllText(Path.Combine(game,"personal.txt"))=="personal",null);
      ok("incremental: unchanged file is never rewritten",File.GetLastWriteTimeUtc(Path.Combine(game,"UnityPlayer.dll"))==unchangedTime,null);
      ok("incremental: running launcher update deferred",File.ReadAllText(Path.Combine(game,"PiratesLauncher.exe"))=="old-launcher" && File.ReadAllText(Path.Combine(game,".launcher-update/PiratesLauncher.exe"))=="new-launcher",null);
      // Installs the staged launcher by hand, so the next check sees the release fully applied.
      File.Copy(Path.Combine(game,".launcher-update/PiratesLauncher.exe"),Path.Combine(game,"PiratesLauncher.exe"),true);
      ok("incremental: same release has zero changed files",IncrementalInstall.Changed(manifest,game,CancellationToken.None).Count==0,null);

      File.Delete(Path.Combine(game,"UnityPlayer.dll"));
      // "bad!" has the same 4-byte length as "same", so detecting it needs a content comparison,
      // not just a size check.
      File.WriteAllText(Path.Combine(game,"Pirates_Data/unchanged"),"bad!");
      changed=IncrementalInstall.Changed(manifest,game,CancellationToken.None);
      ok("incremental: missing and same-size corrupt files repaired",changed.Count==2 && changed.Exists(f=>f.path=="UnityPlayer.dll") && changed.Exists(f=>f.path=="Pirates_Data/unchanged"),null);
      IncrementalInstall.Apply(manifest,changed,game,cache,"",CancellationToken.None,null);
      ok("incremental: repaired installation matches all hashes",IncrementalInstall.Changed(manifest,game,CancellationToken.None).Count==0,null);

      // Each probe must make Validate throw IOException: parent escapes, a drive-rooted path, a
      // name with a colon, a reserved device name, a folder ending in a dot, the installer's own
      // bookkeeping names, and a duplicate of an existing entry.
      string[] unsafePaths={"../outside","Pirates_Data/../../outside","C:/outside","file:ads","CON.txt","dir./file",".pirates-installed-files.txt",".launcher-update/evil","Pirates.exe"};
      foreach(string unsafePath in unsafePaths){
        // The original path is restored after each probe, so later steps use the intact manifest.
        string old=manifest.files[4].path; manifest.files[4].path=unsafePath;
        bool blocked=false; try { IncrementalInstall.Validate(manifest,manifest.build,game); } catch(IOException) { blocked=true; }
        manifest.files[4].path=old; ok("incremental: rejects "+unsafePath,blocked,null);
      }
      ok("screenshots: folder prepared by installation",Directory.Exists(Path.Combine(game,"Screenshots")),null);
      string userShot=Path.Combine(game,"Screenshots","keep.png"); File.WriteAllText(userShot,"user screenshot");
      // Runs Apply with an empty change list to check that an update keeps the user's screenshot
      // and never records Screenshots entries as installed files.
      IncrementalInstall.Apply(manifest,new List<PcFile>(),game,cache,"",CancellationToken.None,null);
      ok("screenshots: update preserves user images",File.ReadAllText(userShot)=="user screenshot" && Array.Exists(File.ReadAllLines(Path.Combine(game,".pirates-installed-files.txt")),p=>p.StartsWith("Screenshots/",StringComparison.OrdinalIgnoreCase))==false,null);

      string fresh=Path.Combine(temp,"fresh");
      // The fresh folder does not exist yet, so every manifest file is expected to count as
      // changed.
      changed=IncrementalInstall.Changed(manifest,fresh,CancellationToken.None);
      IncrementalInstall.Apply(manifest,changed,fresh,cache,"",CancellationToken.None,null);
      ok("incremental: full first installation from individual files",changed.Count==manifest.files.Length && IncrementalInstall.Changed(manifest,fresh,CancellationToken.None).Count==0,null);
    } catch(Exception e){ ok("incremental tests",false,e.ToString()); }
    finally { if(Directory.Exists(temp)) Directory.Delete(temp,true); }
  }
  /// <summary>
  /// Writes text to a reused raw file, hashes it, zips it as one entry named "content", and names
  /// the zip pcf-&lt;hash&gt;.zip after the zip's own SHA-256. The returned entry pairs the raw
  /// size and hash with the blob's name, hash and size.
  /// </summary>
  static PcFile Make(string cache,string path,string text) {
    string raw=Path.Combine(cache,"raw"); File.WriteAllText(raw,text); string sha=Hashes.Sha256(raw).ToLowerInvariant(); long size=new FileInfo(raw).Length;
    string temp=Path.Combine(cache,Guid.NewGuid().ToString("N")+".zip");
    using(var zip=ZipFile.Open(temp,ZipArchiveMode.Create)) zip.CreateEntryFromFile(raw,"content");
    string id=Hashes.Sha256(temp).ToLowerInvariant(),name="pcf-"+id+".zip"; File.Move(temp,Path.Combine(cache,name));
    return new PcFile{path=path,size=size,sha256=sha,blob=new RemoteFile{file=name,sha256=id,size=new FileInfo(Path.Combine(cache,name)).Length}};
  }
}
