/*
 * Installs signed game releases and keeps them up to date. Release.Parse checks an RSA signature
 * over the embedded manifest, then validates its settings and file list. Installation reads that
 * envelope from an HTTPS feed, a loopback HTTP feed or a local folder, and compares files on disk
 * by size and SHA-256. It fetches each missing file by hash into a temporary file and swaps it in.
 * Update refuses older sequences, deletes files the new release dropped only when they are
 * unmodified, and writes installed.xml last, so the recorded state changes only after every file
 * is in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

internal sealed class GameFile { internal string Name, Hash; internal long Size; }
internal sealed class Release
{
  internal int Sequence, Port; internal string Host; internal bool RealmOpen; internal byte[] Envelope;
  internal List<GameFile> Files = new List<GameFile>();
  private static XElement Xml(byte[] data)
  {
    // DTDs and external resolution are disabled, and documents are capped at 2 << 20 = 2,097,152
    // characters.
    using (XmlReader r = XmlReader.Create(new MemoryStream(data), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2 << 20 })) return XElement.Load(r);
  }
  internal static Release Parse(byte[] bytes)
  {
    // The signature covers the decoded Data bytes, and those bytes are parsed only after
    // verification succeeds.
    XElement env = Xml(bytes); byte[] manifest = Convert.FromBase64String(env.Element("Data").Value);
    byte[] sig = Convert.FromBase64String(env.Element("Signature").Value);
    // The public key comes from the embedded resource named PublicKey, and the ephemeral flag
    // keeps the provider from persisting a key container.
    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
    using (StreamReader key = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("PublicKey")))
    { rsa.FromXmlString(key.ReadToEnd()); if (!rsa.VerifyData(manifest, "SHA256", sig)) throw new InvalidDataException("This release has an invalid signature."); }
    XElement x = Xml(manifest);
    if ((string)x.Attribute("channel") != "origins-public") throw new InvalidDataException("A public Windows release is required.");
    // Envelope keeps the full signed bytes, so installed.xml can be re-verified by Installed
    // later. A missing port attribute becomes 0.
    string mode = (string)x.Attribute("mode"); Release r = new Release { Sequence = (int)x.Attribute("sequence"), Envelope = bytes, RealmOpen = mode == "open", Host = (string)x.Attribute("server"), Port = (int?)x.Attribute("port") ?? 0 };
    // An open release must name the expected server with a port from 1 to 65535. A preload release
    // must carry neither a server nor a port.
    if (x.Name != "Release" || (string)x.Attribute("build") != "40672" || r.Sequence < 1 || (mode != "open" && mode != "preload") || (r.RealmOpen && (r.Host != "realm.game-service.example" || r.Port < 1 || r.Port > 65535) || !r.RealmOpen && (r.Host != null || r.Port != 0))) throw new InvalidDataException("Invalid public realm configuration.");
    HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (XElement f in x.Elements("File")) {
      string p = (string)f.Attribute("path"), h = (string)f.Attribute("sha256"); long n = (long)f.Attribute("bytes");
      // Each '/' segment must start with a letter or digit, use only letters, digits, '_', '.' and
      // '-', and not end in a dot, so "a/../b" and "a//b" fail while "data/x.msf" passes. Paths
      // that differ only by case fail names.Add, and a missing bytes attribute makes the long cast
      // throw.
      if (!string.IsNullOrEmpty(p) && !p.Split('/').Any(s => !Regex.IsMatch(s, @"\A[A-Za-z0-9][A-Za-z0-9_.-]*\z") || s.EndsWith(".")) && Regex.IsMatch(h, @"\A[0-9a-f]{64}\z") && n >= 0 && names.Add(p)) r.Files.Add(new GameFile { Name = p, Size = n, Hash = h });
      else throw new InvalidDataException("Invalid package entry.");
    }
    if (!names.Contains("Raiderz_mc.exe") || !names.Contains("fileindex.msf")) throw new InvalidDataException("Incomplete release.");
    return r;
  }
}

internal sealed class Installation
{
  internal readonly string Root, Game, Feed;
  internal Installation(string root, string feed) { Root = root; Game = Path.Combine(root, "Client"); Feed = feed; }
  internal string State { get { return Path.Combine(Root, "installed.xml"); } }
  internal Release Installed() { return File.Exists(State) ? Release.Parse(File.ReadAllBytes(State)) : null; }
  Stream Open(string relative)
  {
    Uri u; if (Uri.TryCreate(Feed, UriKind.Absolute, out u) && !u.IsFile)
    {
      if (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && u.Host == "127.0.0.1")) throw new InvalidDataException("The update address must use HTTPS.");
      HttpWebRequest q = (HttpWebRequest)WebRequest.Create(Feed.TrimEnd('/') + "/" + relative); q.Timeout = 15000; q.ReadWriteTimeout = 120000; q.AllowAutoRedirect = false; q.KeepAlive = false;
      HttpWebResponse s = (HttpWebResponse)q.GetResponse(); if (s.StatusCode != HttpStatusCode.OK) { s.Close(); throw new IOException("Update source unavailable."); }
      return s.GetResponseStream();
    }
    // A value that is not an absolute, non-file URI is treated as a folder path.
    if (string.IsNullOrEmpty(Feed)) throw new DirectoryNotFoundException("Choose the update folder.");
    return File.OpenRead(Path.Combine(Feed, relative.Replace('/', Path.DirectorySeparatorChar)));
  }
  internal Release Latest()
  {
    using (Stream s = Open("release.xml")) using (MemoryStream m = new MemoryStream()) {
      // The release file is read in 8 KiB chunks and rejected once it would exceed 2,097,152
      // bytes.
      byte[] buf = new byte[8192]; int n; while ((n = s.Read(buf, 0, buf.Length)) > 0) { if (m.Length + n > 2 << 20) throw new InvalidDataException("Release file too large."); m.Write(buf, 0, n); }
      return Release.Parse(m.ToArray());
    }
  }
  internal static void Commit(string tmp, string dest)
  {
    if (File.Exists(dest)) File.Replace(tmp, dest, null); else File.Move(tmp, dest);
  }
  internal static bool Matches(string path, GameFile f) {
    if (!File.Exists(path) || new FileInfo(path).Length != f.Size) return false;
    // The size check skips hashing for wrong-size files, and the digest is lowercase hex to match
    // the manifest format.
    using (FileStream s = File.OpenRead(path)) using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant() == f.Hash;
  }
  internal List<GameFile> Missing(Release r, Action<string,int> progress)
  {
    // A minimum total of 1 avoids division by zero. With files of 300 and 700 bytes, progress
    // reports 0 and then 30.
    long total = Math.Max(1, r.Files.Sum(x => x.Size)), done = 0; List<GameFile> missing = new List<GameFile>();
    foreach (GameFile f in r.Files) { progress("Checking " + f.Name, (int)(100 * done / total)); if (!Matches(Path.Combine(Game, f.Name), f)) missing.Add(f); done += f.Size; }
    return missing;
  }
  internal void Update(Release r, List<GameFile> missing, Action<string,int> progress)
  {
    // An equal sequence is allowed, which reinstalls the same release.
    Release old = Installed(); if (old != null && r.Sequence < old.Sequence) throw new InvalidDataException("This update source contains an older release.");
    Directory.CreateDirectory(Game);
    long total = Math.Max(1, missing.Sum(x => x.Size)), overall = 0; byte[] buf = new byte[1 << 20];
    foreach (GameFile f in missing)
    {
      string dest = Path.Combine(Game, f.Name), tmp = dest + ".origins-part"; Directory.CreateDirectory(Path.GetDirectoryName(dest));
      // The finally block removes any leftover .origins-part file, whether the download failed or
      // Commit moved it away.
      try
      {
        // Data longer than the signed size aborts the download. Shorter data is caught by Matches
        // below.
        long got = 0; using (Stream s = Open("objects/" + f.Hash)) using (FileStream o = File.Create(tmp)) { int n; while ((n = s.Read(buf, 0, buf.Length)) > 0) { got += n; if (got > f.Size) throw new InvalidDataException("File exceeds its signed size: " + f.Name); o.Write(buf, 0, n); progress("Installing " + f.Name, (int)(100 * (overall + got) / total)); } }
        if (!Matches(tmp, f)) throw new InvalidDataException("File verification failed: " + f.Name);
        Commit(tmp, dest);
        overall += f.Size;
      }
      finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    if (old != null) {
      HashSet<string> keep = new HashSet<string>(r.Files.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
      // Only files that still match their old size and hash are deleted, so modified files stay.
      foreach (GameFile f in old.Files.Where(x => !keep.Contains(x.Name))) { string p = Path.Combine(Game, f.Name); if (Matches(p, f)) File.Delete(p); }
    }
    // Written through a .next file and committed as the last step.
    File.WriteAllBytes(State + ".next", r.Envelope); Commit(State + ".next", State);
  }
}
