/*
 * Checks signed update metadata. Decode verifies an RSA signature over a base64 payload before
 * returning it as text, FileValid screens a listed file's name, size and hash, and SequenceValid
 * bounds a sequence number against a floor, the last known value and the clock.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

public static class ReleaseTrust {
  // Public part only.
  const string Key="y5E4Xlm8+YcJBn2fkkVJtO7DQrdaFmEqPWLsxT81kY6za+Dwvxjq44WM64i8q5v0N16nUjDFh9oCgcYbveU3BTDj0BWqmr/H04Z1IJacx72YY7nVgW8Cgd1nn3m3bMS3yc6PBEVWs9Hxz9GbzNcqZx11lPnuWZ0g4SrKQXa0weHjUKVtSblLYvu0KJmCMNoLadAQyGxqeZHmOi53ucziAeZRGrTepZL/rY6pl/fLFnXtfCx4hcdzrjgA90xm+2SeyqgtsIXDBIqStqkuVte9u/51VqXhK9QU1odjoNG7VBhY5HJ/dPzM0DDeUjx+Wqe5s+DtpE11xPa8B/i4j0/MDHLjH23JW1THO/8ho+AC8Fx/0Tvu72l2wp/j8Iuqwml6TkDbgM9fukfbjGgWawcSlg7mfG84AtAThu7/8xZo14kklcMdR85qgannaogS9m6o3edKZGUB3E9RpsPvmVyeFVvRnuAhsICQEItyLirBrHRCxVrKyyav7CZlfwq6Ht19";
  public const string DownloadOrigin="https://downloads.example/game-releases";

  public static string Decode(string payload,string signature) {
    // The 65,536- and 1,024-character limits bound the work before any base64 decoding or RSA
    // verification.
    if(string.IsNullOrEmpty(payload) || payload.Length>65536 || string.IsNullOrEmpty(signature) || signature.Length>1024) throw new InvalidDataException("Missing signed update manifest");
    byte[] data=Convert.FromBase64String(payload), sig=Convert.FromBase64String(signature);
    using(var key=RSA.Create()) {
      // Verification uses the embedded public key, with PKCS#1 v1.5 padding over a SHA-256 digest
      // of the decoded payload bytes.
      key.ImportParameters(new RSAParameters{Modulus=Convert.FromBase64String(Key),Exponent=Convert.FromBase64String("AQAB")});
      if(!key.VerifyData(data,sig,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)) throw new InvalidDataException("Update signature rejected");
    }
    // Only verified bytes are decoded, and decoding is strict UTF-8, so malformed text throws.
    return new UTF8Encoding(false,true).GetString(data);
  }
  public static bool FileValid(string file,long size,string hash,string extension) {
    // Accepts a single plain name of 1 to 181 characters that starts with a letter or digit, so it
    // cannot contain separators or a drive. Sizes run from 1 to 8L<<30 = 8,589,934,592 bytes, and
    // the hash must be exactly 64 hex digits.
    return file!=null && Regex.IsMatch(file,"^[A-Za-z0-9][A-Za-z0-9._-]{0,180}$") && !file.Contains("..")
      && file.EndsWith(extension,StringComparison.OrdinalIgnoreCase) && size>0 && size<=8L<<30 && hash!=null && Regex.IsMatch(hash,"^[0-9a-fA-F]{64}$");
  }
  /// <summary>
  /// The sequence must reach a fixed floor and must not fall below the known value, though an equal
  /// value passes. It also must not be more than 86,400 seconds ahead of the current UTC time.
  /// </summary>
  public static bool SequenceValid(long sequence,long known) { return sequence>=1791070000 && sequence>=known && sequence<=DateTimeOffset.UtcNow.ToUnixTimeSeconds()+86400; }
}
