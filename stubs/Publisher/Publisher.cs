// Stand-in for the release server's publishing side, which can't be had: it turns a folder of game
// files into a feed folder the launcher reads, objects/<sha256> for each file and a signed
// release.xml. Serve the feed with any static server bound to 127.0.0.1, or read it as a folder.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

internal static class Publisher
{
    // The stand-in's own signing key, made for it; src/PublicKey.xml is its public half.
    const string PrivateKey = "<RSAKeyValue><Modulus>4iqkoRJaFMqCb2CrRPvK7qidgS79MMHOubc8W+ChBUIHz5nq22hM5h+98OM0vjckD126gupUJddCc8zic8cXaYe/gGQImI57NfeERWURxAFlQ8M7s0Advyah0WTWW2DZIwAw4nk0TZFvEirFhqygJF2pxrY4vlZmHlMxmMJbSGx4WWQEsy4slzbMvcHiIU/PopCvS4mdyoPMicWN95+leLGwXSwXQRn+PmtOw+23AboRoycvZxoJpQUkv2/nCmqtMrGSB/Di8LKcadVSNffkWSmIIhVifE8yQXTPR1gf3/2gNZkhgwIGzlbgarOTeZXsOOuosHpXxjzdXUXGde3gdw==</Modulus><Exponent>AQAB</Exponent><P>8P8JqWVlG/WEBgeNdlKI/0ZtHFSal2stLgilke0RxEIGT6P96RA7Bok85zjbnFm3CSN/yQmnRaJAt7YpPEe6lvvRMETtHOuksOZgXtqjCUcRTtmxkC09VxM1cFuBit8Vf+mUAmIDGTZsQ6vzXq16Dn09E1sxpH2aIgIv8jCZ8Uc=</P><Q>8D9AmAlO6Wb9fQ+XGjant30GfNWv+l4tMidi5KjTQsmlha7azIjphjaOklhmJo02Xr4iX/jDcBHF9TKUury75GskruPMiSVRkLEg+ftDb0ZsVEZqUVxKihKJq36B5yu5Pip3+sYr2LQtCi9kyMJ3AIS3l7ykI7ckimHqu6jvr1E=</Q><DP>jSmWizbtRrdFIhMCdbBatsyV1OZptw/8Yt6FvThUE9VoxPWWIRJ0wJtapUXUvXx/jkbQ7v1Mkak8p194P+r0DMRsAA4fpbURvtzyzhzbKvAJ31n8fCtDpuGFh87RznplqYs0O0EV94q9V9Y8s9SBjkMlp1Tfey5nPkxxsTdutLk=</DP><DQ>fF7SSqKu9kc5vO9AMvLOWj/gBun8gukUDp2zJVp8m1uWU6FUZYQPGErP/dTDdPuvhNZ7JyG50x9wUmIP+qfPwQzyXZNSBEGMexInVyILI+TaGbqmOV5EvDuih2QjTZAmAperqufCNRn5Iwer7f416s/J10Rx2Idr5DOSd/mZszE=</DQ><InverseQ>JUANTH7iGvOsltzm0D4vXAzUvmADhhGfBFXLf+CD41Z6914j0lQFwlbjZtevQIcIuyo/22u5l3ANGmqZujvErKn2fpnLd7LQNQY0RhCX68Z8zo/EPW0+EjNYGjwoOgK5a18y5vkkCX1wXgr0E65OEWB9yUsS234pYCnpcCApedI=</InverseQ><D>XZuSugvzdsl+hQS4vnuMuYzWa+J77tM4cctyUwC9BIUY4IbvGtKniVO39NzFNrlx1l5P1OGR5HucyHsTeyH7AbWqwEQm/qVyP5rrhyFW4g5F0G8c5YrzBOvDa/xVcEq8dG0ezo2l5Tj9hMJpMN2ABq0xmMpQ4A64g3Khg31l9KoRUqkuFciNNhJUon5YiCLO04GhaC9FE7IGY3oNFGj+K1eSGkr6j17aE7OptShQh0sQM8WQKNocXxGjnhvVoVE5zv4oAZVGP8Agww74lxd+yzShO1j+Uv3GBzcERYsXy7V06LgXRPQ6oCwVXfpT1AYFfTtrKONrfKeDM43vyMMBYQ==</D></RSAKeyValue>";

    static int Main(string[] args)
    {
        if (args.Length != 4 && args.Length != 6)
        {
            Console.Error.WriteLine("usage: Publisher GAME-FOLDER FEED-FOLDER SEQUENCE open|preload [SERVER PORT]");
            return 2;
        }
        Publish(args[0], args[1], int.Parse(args[2]), args[3], args.Length > 4 ? args[4] : null, args.Length > 4 ? args[5] : null);
        return 0;
    }

    // Server and port are written only when given, so that a preload carries neither and wrong
    // configurations can be published too.
    internal static void Publish(string game, string feed, int sequence, string mode, string server, string port)
    {
        var release = new XElement("Release", new XAttribute("channel", "origins-public"), new XAttribute("build", "40672"),
            new XAttribute("sequence", sequence), new XAttribute("mode", mode));
        if (server != null) release.Add(new XAttribute("server", server), new XAttribute("port", port));
        string objects = Path.Combine(feed, "objects");
        Directory.CreateDirectory(objects);
        game = Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (string file in Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            string hash;
            using (FileStream s = File.OpenRead(file)) using (SHA256 h = SHA256.Create())
                hash = BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            File.Copy(file, Path.Combine(objects, hash), true);
            release.Add(new XElement("File", new XAttribute("path", file.Substring(game.Length).Replace(Path.DirectorySeparatorChar, '/')),
                new XAttribute("sha256", hash), new XAttribute("bytes", new FileInfo(file).Length)));
        }
        File.WriteAllBytes(Path.Combine(feed, "release.xml"), Sign(Encoding.UTF8.GetBytes(release.ToString())));
    }

    // The envelope holds the manifest's bytes and an RSA PKCS#1 v1.5 signature over their SHA-256.
    internal static byte[] Sign(byte[] manifest)
    {
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(PrivateKey);
            return Encoding.UTF8.GetBytes(new XElement("Envelope", new XElement("Data", Convert.ToBase64String(manifest)),
                new XElement("Signature", Convert.ToBase64String(rsa.SignData(manifest, "SHA256")))).ToString());
        }
    }
}
