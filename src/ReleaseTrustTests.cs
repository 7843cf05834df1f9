/*
 * Feeds ReleaseTrust fixed inputs and checks its three gates. Decode must throw on a missing
 * payload, an empty signature or a forged one. SequenceValid must reject stale, backward and
 * far-future values but accept a repeat of the known one. FileValid must enforce the name,
 * extension, size and hash shape.
 */
using System;
using System.Text;

/// <summary>The rules that a release manifest passes before the form acts on it (LauncherForm.Check, OnVersion).</summary>
public static class ReleaseTrustTests {
  public static void Run(Action<string, bool, string> ok) {
    string payload=Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"build\":\"forged-1\",\"sequence\":1800000000}"));
    string forged=Convert.ToBase64String(new byte[256]);
    ok("release: missing payload and unverified signature refused",Refused(null,forged) && Refused(payload,"") && Refused(payload,forged),null);

    // known is one hour back; now+86400+600 lies ten minutes beyond a day ahead.
    long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds(), known=now-3600;
    ok("release: sequence below the floor, going backwards or a day ahead refused; the known one accepted again",
      !ReleaseTrust.SequenceValid(1791069999,0) && !ReleaseTrust.SequenceValid(known-1,known) &&
      !ReleaseTrust.SequenceValid(now+86400+600,0) && ReleaseTrust.SequenceValid(known,known),null);

    // Sixty-four 'a' characters form valid lowercase hex; 63 characters fail on length and 'g'
    // fails as a digit.
    string hash=new string('a',64);
    ok("release: file name, extension, size and hash checked",ReleaseTrust.FileValid("Pirates-PC.zip",1,hash,".zip") &&
      !ReleaseTrust.FileValid("Pirates..PC.zip",1,hash,".zip") && !ReleaseTrust.FileValid("Pirates-PC.exe",1,hash,".zip") &&
      !ReleaseTrust.FileValid("Pirates-PC.zip",0,hash,".zip") && !ReleaseTrust.FileValid("Pirates-PC.zip",(8L<<30)+1,hash,".zip") &&
      !ReleaseTrust.FileValid("Pirates-PC.zip",1,new string('a',63),".zip") && !ReleaseTrust.FileValid("Pirates-PC.zip",1,new string('g',64),".zip"),null);
  }

  /// <summary>
  /// Any exception counts as refused, so a normal return from Decode means it accepted the input.
  /// </summary>
  static bool Refused(string payload,string signature) {
    try { ReleaseTrust.Decode(payload,signature); return false; }
    catch(Exception) { return true; }
  }
}
