/*
 * Downloads a file of known size over HTTP into a target path, with resume, optional three-way
 * parallel byte ranges, per-chunk retries and throttled progress, and also fetches small capped
 * text replies. Run holds a lock file, checks a resume marker, then starts one Fetch task per
 * part. Each Fetch appends validated range responses to its own part file in chunks and retries
 * transient failures. If a server answers a range request with a full 200 reply, Run refetches the
 * whole file in one plain request; otherwise it joins the parts in order. Request builds every
 * HTTP request, and Options carries timeouts, retry limits, chunk size and proxy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public static class NetworkProxy {
  /// <summary>
  /// When set, replaces the system proxy, but only for Options created afterwards, because Options
  /// reads Current when it is constructed.
  /// </summary>
  public static IWebProxy PlatformProxy;
  public static IWebProxy Current() { return PlatformProxy ?? WebRequest.GetSystemWebProxy(); }
  /// <summary>
  /// This is a process-wide setting that restricts ServicePointManager to TLS 1.2, so it must run
  /// before any request is made.
  /// </summary>
  public static void InitializeTls() { ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; }
}

public static class DownloadTransport {
  /// <summary>Automatic GZip stays off, byte counting stays exact.</summary>
  public static HttpWebRequest Request(Uri uri,Options settings) {
    // Timeout bounds getting the response and ReadWriteTimeout bounds each read. Callers also
    // abort the request from a cancellation timer, so both kinds of limit apply.
    HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri);
    request.Proxy=settings.Proxy; request.Timeout=settings.ConnectMs; request.ReadWriteTimeout=settings.IdleMs;
    request.AutomaticDecompression=DecompressionMethods.None; request.Headers[HttpRequestHeader.AcceptEncoding]="identity";
    request.UserAgent="PiratesLauncher/20261011";
    // Raises the process-wide per-host connection limit to at least six and never lowers a higher
    // value, so the three part requests to one host can be open together.
    ServicePointManager.DefaultConnectionLimit=Math.Max(6,ServicePointManager.DefaultConnectionLimit);
    return request;
  }
  public static string ReadText(Uri uri,CancellationToken token,int timeoutMs=8000) {
    // The same value serves as the connect limit, the read limit and the overall deadline.
    HttpWebRequest request=Request(uri,new Options{ ConnectMs=timeoutMs, IdleMs=timeoutMs });
    using(var stop=CancellationTokenSource.CreateLinkedTokenSource(token))
    using(stop.Token.Register(request.Abort)) {
      // Aborts the request once timeoutMs has passed in total or the caller cancels; the abort
      // surfaces as an exception from GetResponse or Read.
      stop.CancelAfter(timeoutMs);
      using(var response=(HttpWebResponse)request.GetResponse())
      using(Stream input=response.GetResponseStream())
      using(var output=new MemoryStream()) {
        byte[] buffer=new byte[8192]; int count;
        while((count=input.Read(buffer,0,buffer.Length))>0) {
          // Caps the body at 2<<20 = 2,097,152 bytes. The check runs before writing, so an
          // oversized reply is rejected without buffering the excess.
          if(output.Length+count>2<<20) throw new InvalidDataException("РћС‚РІРµС‚ СЃРµСЂРІРµСЂР° СЃР»РёС€РєРѕРј Р±РѕР»СЊС€РѕР№");
          output.Write(buffer,0,count);
        }
        // Rechecks the caller's token, so text is not returned after the caller has cancelled.
        token.ThrowIfCancellationRequested();
        // The strict decoder throws on invalid UTF-8 instead of substituting characters.
        return new UTF8Encoding(false,true).GetString(output.ToArray());
      }
    }
  }
  /// <summary>
  /// Removes the target, all three part files and the resume marker. Files that do not exist are
  /// skipped, so this works for single-part downloads too.
  /// </summary>
  public static void Clear(string path) {
    foreach(var file in new[]{path,path+".part0",path+".part1",path+".part2",path+".resume"}) if(File.Exists(file)) File.Delete(file);
  }
  public static void Run(Uri uri,string path,long size,CancellationToken token,Action<long,long> progress,Options settings=null) {
    if(size<=0) throw new ArgumentOutOfRangeException("size");
    if(settings==null) settings=new Options();
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
    // The lock file is opened with FileShare.None and held for the whole download. A second Run on
    // the same path from another process fails on this open instead of writing the same part
    // files.
    using(var exclusive=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
      string identity=uri.AbsoluteUri+"\n"+size;
      // The marker ties any leftover parts to one URL and size. If either has changed, or the
      // marker is missing, everything on disk is discarded before starting.
      if(!File.Exists(path+".resume") || File.ReadAllText(path+".resume")!=identity) { Clear(path); File.WriteAllText(path+".resume",identity); }
      // A target already at the expected length counts as finished, and only its length is
      // compared. The resume marker is kept after a download, so a repeated call returns here.
      if(File.Exists(path) && new FileInfo(path).Length==size) { if(progress!=null) progress(size,size); return; }
      // Large files are fetched as three byte ranges; range support is proved by the first range response.
      int count=size>=8<<20 ? 3 : 1; var lengths=new long[count];
      // Part i covers bytes size*i/count through size*(i+1)/count-1 using integer division, so
      // part lengths differ by at most one byte. For example, a 10,485,760-byte file splits at 0,
      // 3,495,253 and 6,990,506. Files below 8<<20 bytes use a single part.
      var parts=new string[count]; for(int i=0;i<count;i++) {
        parts[i]=path+".part"+i; long length=size*(i+1)/count-size*i/count;
        lengths[i]=File.Exists(parts[i]) ? new FileInfo(parts[i]).Length : 0;
        // A leftover part longer than its range cannot be resumed, so it is deleted and restarted
        // from zero.
        if(lengths[i]>length) { File.Delete(parts[i]); lengths[i]=0; }
      }
      // last starts at -500 so the very first report always passes the 200 ms throttle.
      object sync=new object(); var clock=Stopwatch.StartNew(); long last=-500;
      Action<int,long> report=delegate(int index,long bytes) {
        lock(sync) {
          // Each task reports its own running byte count. The lock serializes writes to the shared
          // array and totals all parts.
          lengths[index]=bytes; long total=0; foreach(long n in lengths) total+=n;
          // Reports at most once per 200 ms, but a complete total always passes so callers see
          // completion.
          if(clock.ElapsedMilliseconds-last<200 && total<size) return;
          last=clock.ElapsedMilliseconds; if(progress!=null) progress(total,size);
        }
      };
      report(0,lengths[0]); bool noRanges=false;
      using(var linked=CancellationTokenSource.CreateLinkedTokenSource(token)) {
        Task[] jobs=new Task[count];
        for(int i=0;i<count;i++) {
          int part=i;
          // Each task gets CancellationToken.None so it always starts and any failure is observed
          // by WaitAll; the linked token is what stops work inside Fetch.
          jobs[i]=Task.Factory.StartNew(delegate {
            // Any failure, including NoRanges, cancels the linked source so sibling parts stop
            // promptly.
            try { Fetch(uri,parts[part],size*part/count,size*(part+1)/count-1,size,true,linked.Token,n=>report(part,n),settings); }
            catch { linked.Cancel(); throw; }
          },CancellationToken.None,TaskCreationOptions.None,TaskScheduler.Default);
        }
        try { Task.WaitAll(jobs); } catch(AggregateException failure) {
          token.ThrowIfCancellationRequested(); Exception real=null;
          // A NoRanges from any part switches to a single full download, and cancellations caused
          // by a sibling's failure are ignored. Otherwise the last remaining error is rethrown, or
          // the aggregate itself if only cancellations were found.
          foreach(var error in failure.Flatten().InnerExceptions) if(error is NoRanges) noRanges=true; else if(!(error is OperationCanceledException)) real=error;
          if(!noRanges) throw real ?? failure;
        }
      }
      if(noRanges) {
        // Without ranges, Fetch writes straight to the target with FileMode.Create, so progress
        // restarts from zero and each retry refetches the whole body.
        Fetch(uri,path,0,size-1,size,false,token,n=>{ if(progress!=null) progress(n,size); },settings);
      } else {
        using(var output=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.None,131072))
        foreach(var part in parts) {
          using(var input=File.OpenRead(part)) { byte[] buffer=new byte[131072]; int n; while((n=input.Read(buffer,0,buffer.Length))>0) { token.ThrowIfCancellationRequested(); output.Write(buffer,0,n); } }
        }
      }
      // Parts are deleted only after the full file is written and the caller has not cancelled.
      token.ThrowIfCancellationRequested(); foreach(var part in parts) File.Delete(part);
      if(progress!=null) progress(size,size);
    }
  }
  static bool Transient(WebException error) {
    // With no HTTP response, anything except a certificate trust failure counts as transient; this
    // includes aborts from the timeout timers.
    HttpWebResponse http=error.Response as HttpWebResponse; if(http==null) return error.Status!=WebExceptionStatus.TrustFailure;
    // Closes the error response. Only timeout, rate-limit and the listed 5xx status codes are
    // retried.
    int code=(int)http.StatusCode; http.Close();
    return code==408 || code==429 || code==500 || code==502 || code==503 || code==504;
  }
  sealed class NoRanges:IOException {}
  static void Fetch(Uri uri,string file,long start,long end,long size,bool ranges,CancellationToken token,Action<long> progress,Options settings) {
    long wanted=end-start+1; int attempts=0;
    while(true) {
      // The resume point is the part file's current length. Without ranges, every attempt starts
      // from zero.
      token.ThrowIfCancellationRequested(); long done=ranges && File.Exists(file)?new FileInfo(file).Length:0;
      if(done==wanted) { progress(done); return; }
      // Each attempt requests at most ChunkBytes. For example, part 1 of the 10,485,760-byte split
      // with 1,000,000 bytes done asks for 4,495,253 through min(6,990,505, 8,689,556) =
      // 6,990,505.
      long chunkEnd=ranges?Math.Min(end,start+done+settings.ChunkBytes-1):end;
      HttpWebRequest request=Request(uri,settings);
      if(ranges) request.AddRange(start+done,chunkEnd);
      try {
        using(var stop=CancellationTokenSource.CreateLinkedTokenSource(token))
        using(stop.Token.Register(request.Abort)) {
          // ConnectMs bounds the wait for headers. The loop below re-arms the timer with IdleMs
          // before every Read, so a stream that stalls for IdleMs is aborted.
          stop.CancelAfter(settings.ConnectMs);
          using(var response=(HttpWebResponse)request.GetResponse()) {
            if(ranges && response.StatusCode==HttpStatusCode.OK) throw new NoRanges();
            // Content-Range must match the requested start, end and total exactly, so a shifted
            // range or a changed total is rejected rather than appended.
            if(ranges && (response.StatusCode!=HttpStatusCode.PartialContent || response.Headers[HttpResponseHeader.ContentRange]!="bytes "+(start+done)+"-"+chunkEnd+"/"+size)) throw new InvalidDataException("РЎРµСЂРІРµСЂ РїСЂРёСЃР»Р°Р» РґСЂСѓРіСѓСЋ С‡Р°СЃС‚СЊ С„Р°Р№Р»Р°");
            if(!ranges && response.StatusCode!=HttpStatusCode.OK) throw new InvalidDataException("РќРµРѕР¶РёРґР°РЅРЅС‹Р№ РѕС‚РІРµС‚ СЃРµСЂРІРµСЂР° Р·Р°РіСЂСѓР·РєРё");
            // A declared length that differs from the requested chunk fails before any byte is
            // written. An unknown length (-1) skips this check, and the read loop enforces the
            // count instead.
            long wantedChunk=chunkEnd-start-done+1; if(response.ContentLength>=0 && response.ContentLength!=wantedChunk) throw new InvalidDataException("РќРµРІРµСЂРЅР°СЏ РґР»РёРЅР° РѕС‚РІРµС‚Р° СЃРµСЂРІРµСЂР°");
            using(Stream input=response.GetResponseStream())
            using(var output=new FileStream(file,ranges?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.Read,131072)) {
              byte[] buffer=new byte[131072]; int count;
              while(true) {
                stop.CancelAfter(settings.IdleMs); count=input.Read(buffer,0,buffer.Length); if(count==0) break;
                token.ThrowIfCancellationRequested(); if(count>wantedChunk) throw new InvalidDataException("РЎРµСЂРІРµСЂ РїСЂРёСЃР»Р°Р» Р»РёС€РЅРёРµ Р±Р°Р№С‚С‹"); output.Write(buffer,0,count); done+=count; wantedChunk-=count; progress(done);
              }
              // A short body throws EndOfStreamException, which the catch below retries. Bytes
              // already appended stay on disk, so the next attempt resumes after them.
              if(wantedChunk!=0) throw new EndOfStreamException("РЎРѕРµРґРёРЅРµРЅРёРµ РѕР±РѕСЂРІР°Р»РѕСЃСЊ; РїСЂРѕРґРѕР»Р¶РёРј СЃ СЃРѕС…СЂР°РЅС‘РЅРЅРѕРіРѕ РјРµСЃС‚Р°");
            }
          }
        }
        // attempts counts consecutive failures and is reset after each complete chunk; an
        // unfinished part loops to request its next chunk.
        attempts=0; if(done==wanted) break;
      } catch(NoRanges) { throw; } catch(InvalidDataException) { throw; }
        catch(Exception error) {
          token.ThrowIfCancellationRequested(); WebException web=error as WebException;
          // Only WebException and IOException are retried. NoRanges and InvalidDataException were
          // already rethrown above.
          if(!(error is IOException) && web==null) throw;
          if(web!=null && !Transient(web)) throw;
          // A plain IOException with no inner exception, other than end-of-stream, is not retried.
          if(error is IOException && !(error is EndOfStreamException) && error.InnerException==null) throw;
          // With the default of 6 attempts, the sixth consecutive failure gives up and wraps the
          // last error; partial data stays on disk.
          if(++attempts>=settings.Attempts) throw new IOException("РЎРІСЏР·СЊ РїСЂРµСЂРІР°Р»Р°СЃСЊ. РЎРєР°С‡Р°РЅРЅР°СЏ С‡Р°СЃС‚СЊ СЃРѕС…СЂР°РЅРµРЅР° вЂ” РЅР°Р¶РјРёС‚Рµ В«РџРѕРІС‚РѕСЂРёС‚СЊВ».",error);
          // The wait grows linearly and is capped at 6000 ms: with the defaults it is 750, 1500,
          // 2250, 3000 and 3750 ms. A cancellation during the wait throws at once.
          if(token.WaitHandle.WaitOne(Math.Min(6000,settings.RetryMs*attempts))) token.ThrowIfCancellationRequested();
        }
    }
  }
  public sealed class Options {
    /// <summary>
    /// ChunkBytes defaults to 4L&lt;&lt;20 = 4,194,304 bytes.
    /// </summary>
    public int ConnectMs=12000, IdleMs=20000, Attempts=6, RetryMs=750; public long ChunkBytes=4L<<20;
    public IWebProxy Proxy=NetworkProxy.Current();
  }
}
