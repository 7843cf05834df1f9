/*
 * Runs four loopback scenarios against FastDownload.Run and reports each one through ok as a name,
 * a pass flag and a detail. An HttpListener on a background thread serves a seeded 8 MiB buffer.
 * The static mode field decides how the next requests are answered, so each scenario sets it
 * before it downloads. served counts the bytes actually sent, and release frees stalled answers.
 * The machine proxy is swapped out for the run and restored in finally, along with the listener
 * and the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

/// <summary>Loopback tests of the download transport, through FastDownload as the form calls it.</summary>
public static class DownloadTests {
  // How the test server answers: honest ranges, 200 to every range, a wrong Content-Range, or half
  // of each range and then a stall until the test cancels.
  enum Mode { Ranges, Whole, WrongRange, Stall }
  /// <summary>
  /// Written by Run only between downloads and read by the pool threads that answer requests.
  /// </summary>
  static Mode mode;
  /// <summary>
  /// Added with Interlocked because answers run on pool threads; reset before the resumed download
  /// so it counts only what that download fetched.
  /// </summary>
  static long served;
  /// <summary>
  /// Holds stalled answers open until it is set by the canceller thread or in finally.
  /// </summary>
  static readonly ManualResetEvent release=new ManualResetEvent(false);

  public static void Run(Action<string, bool, string> ok) {
    // A fresh Guid per run keeps part files from an earlier run out of the way.
    string temp=Path.Combine(Path.GetTempPath(),"pirates-download-test-"+Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(temp);
    // A proxy set on the machine must not catch the loopback server.
    IWebProxy proxy=NetworkProxy.PlatformProxy; NetworkProxy.PlatformProxy=new WebProxy();
    HttpListener listener=null;
    try {
      // 8 MiB is the smallest size that the transport splits into three ranges.
      byte[] data=new byte[8<<20]; new Random(7).NextBytes(data);
      int port; listener=Listen(out port);
      // Background thread, so a GetContext that is still blocked never keeps the process alive.
      new Thread(delegate() { Serve(listener,data); }){IsBackground=true}.Start();
      Uri uri=new Uri("http://localhost:"+port+"/download/Pirates-PC.zip");

      string whole=Path.Combine(temp,"ranges.zip");
      mode=Mode.Ranges; FastDownload.Run(uri,whole,data.Length,CancellationToken.None,null);
      ok("download: three ranges joined into the whole file",File.ReadAllBytes(whole).SequenceEqual(data),null);

      string plain=Path.Combine(temp,"whole.zip");
      mode=Mode.Whole; FastDownload.Run(uri,plain,data.Length,CancellationToken.None,null);
      ok("download: a server without ranges still gives the whole file",File.ReadAllBytes(plain).SequenceEqual(data),null);

      string wrong=Path.Combine(temp,"wrong.zip"); Exception failure=null;
      mode=Mode.WrongRange;
      try { FastDownload.Run(uri,wrong,data.Length,CancellationToken.None,null); } catch(Exception e) { failure=e; }
      // Passes only if both hold: the error is an InvalidDataException and no target file is left
      // behind. The detail names the exception type or says "no error".
      ok("download: a Content-Range other than the one asked for is refused",failure is InvalidDataException && !File.Exists(wrong),failure==null?"no error":failure.GetType().Name);

      string resumed=Path.Combine(temp,"resumed.zip");
      mode=Mode.Stall; release.Reset(); bool cancelled=false;
      using(var cancel=new CancellationTokenSource()) {
        // Cancels once a quarter of the file stands in the part files and the server stalls.
        new Thread(delegate() { for(int i=0;i<500 && Kept(resumed)<data.Length/4;i++) Thread.Sleep(20); cancel.Cancel(); release.Set(); }){IsBackground=true}.Start();
        try { FastDownload.Run(uri,resumed,data.Length,cancel.Token,null); } catch(OperationCanceledException) { cancelled=true; }
      }
      // Measured between the cancelled run and the resumed run, so it holds exactly what the first
      // run left behind.
      long kept=Kept(resumed);
      mode=Mode.Ranges; served=0;
      FastDownload.Run(uri,resumed,data.Length,CancellationToken.None,null);
      // served equal to data.Length-kept proves the resume asked only for missing bytes; with 3
      // MiB kept of 8 MiB, the server must send exactly 5 MiB more.
      ok("download: a cancelled download continues from its kept parts",cancelled && kept>0 && served==data.Length-kept && File.ReadAllBytes(resumed).SequenceEqual(data),"kept "+kept+", served again "+served);
    } catch(Exception e) { ok("download tests",false,e.ToString()); }
    finally {
      // Setting release here frees any answer still waiting, so pool threads do not sit out their
      // ten seconds.
      NetworkProxy.PlatformProxy=proxy; release.Set();
      if(listener!=null) listener.Close();
      // A failed cleanup is swallowed so it cannot turn a passed run into an error.
      try { Directory.Delete(temp,true); } catch { }
    }
  }

  static long Kept(string path) {
    long kept=0;
    // Sums the existing .part0 to .part2 files; missing ones count as zero, so a path with no
    // parts gives 0.
    for(int i=0;i<3;i++) { FileInfo part=new FileInfo(path+".part"+i); if(part.Exists) kept+=part.Length; }
    return kept;
  }

  static HttpListener Listen(out int port) {
    // Port 0 lets the OS pick a free loopback port, which is read and released before HttpListener
    // binds it by prefix.
    var probe=new System.Net.Sockets.TcpListener(IPAddress.Loopback,0); probe.Start();
    port=((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
    var listener=new HttpListener(); listener.Prefixes.Add("http://localhost:"+port+"/"); listener.Start();
    return listener;
  }

  static void Serve(HttpListener listener,byte[] data) {
    while(listener.IsListening) {
      HttpListenerContext context;
      // GetContext throws once the listener is closed, which ends the loop.
      try { context=listener.GetContext(); } catch { return; }
      // Each request gets a pool thread so ranges are served at once; the response is always
      // closed and errors from a client that hung up are swallowed.
      ThreadPool.QueueUserWorkItem(delegate { try { Answer(context,data); } catch { } finally { try { context.Response.Close(); } catch { } } });
    }
  }

  static void Answer(HttpListenerContext context,byte[] data) {
    HttpListenerResponse response=context.Response;
    long first=0,last=data.Length-1;
    string range=context.Request.Headers["Range"];
    // With no Range header, or in Whole mode, the status stays at its default and the whole buffer
    // goes out.
    if(range!=null && mode!=Mode.Whole) {
      // Only the "bytes=first-last" form is parsed; "bytes=100-199" gives first 100 and last 199.
      string[] bounds=range.Substring("bytes=".Length).Split('-');
      first=long.Parse(bounds[0]); last=long.Parse(bounds[1]);
      response.StatusCode=206;
      // WrongRange moves the start by one, so a request for 100-199 is answered "bytes
      // 101-199/8388608".
      response.AddHeader("Content-Range","bytes "+(mode==Mode.WrongRange?first+1:first)+"-"+last+"/"+data.Length);
    }
    // In Stall a 100-byte range sends 50.
    long length=last-first+1, send=mode==Mode.Stall?length/2:length;
    // The full range length is always announced, so a stalled answer falls short of its own
    // Content-Length.
    response.ContentLength64=length;
    response.OutputStream.Write(data,(int)first,(int)send); response.OutputStream.Flush();
    Interlocked.Add(ref served,send);
    // The wait is capped at ten seconds; Abort then drops the connection so the client sees a
    // broken transfer, not a clean end.
    if(send<length) { release.WaitOne(10000); response.Abort(); }
  }
}
