using System.Net.Http.Headers;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>Remote screen updates, ship-able without an .exe release. Disk <c>screens\N</c> overrides
/// the frozen screen; the artifact is Ed25519-signed with the public half embedded and every file
/// base64 so that no quote or delimiter survives to be corrupted by a transforming hop.</summary>
internal static class Screen {
    /// <summary>Highest screen-API revision this build understands; the pin must not exceed it.</summary>
    public const int Api = 1;

    /// <summary>Ed25519 public key of the release signing key, base64.</summary>
    const string Key = "UeXhXFrZ2OFU7tUAwg7Etcayc/KYwUDoOxYGVA1hscs=";

    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALNOVIK", "VALNOVIK Suite", "screens");
    static readonly Regex SafeRel = new Regex(@"^[A-Za-z0-9_-]+(/[A-Za-z0-9_-]+)*\.(html|css|js)$");
    static readonly Regex Ver = new Regex(@"^[0-9a-f]{6,64}$");
    static string? _serving;

    static bool Off => Environment.GetEnvironmentVariable("VALNOVIK_SUITE_BUILTIN") == "1"; // also the kill-switch
    static string Server => Environment.GetEnvironmentVariable("SCREEN_SERVER") ?? "https://valnovik.app/suite/"; // the update server's base address; SCREEN_SERVER points it at a stand-in

    /// <summary>The verified remote bytes for <paramref name="rel"/>, or null for the frozen copy. The
    /// version is picked when index.html is read and kept for every later file, so a version never mixes.</summary>
    public static byte[]? Read(string rel) {
        if (Off) return null;
        // Only index.html re-reads current.txt. Every other file comes from the version pinned
        // here.
        if (rel == "index.html") _serving = Current();
        // This blocks "..", backslashes and other extensions, so rel cannot escape the version
        // directory.
        if (_serving == null || !SafeRel.IsMatch(rel)) return null;
        var p = Path.Combine(Root, _serving, rel.Replace('/', Path.DirectorySeparatorChar));
        try { return File.Exists(p) ? File.ReadAllBytes(p) : null; } catch { return null; }
    }

    static string? Current() {
        try { var v = File.ReadAllText(Path.Combine(Root, "current.txt")).Trim(); return Ver.IsMatch(v) && Directory.Exists(Path.Combine(Root, v)) ? v : null; } catch { return null; }
    }

    /// <summary>Fetches a newer screen, waiting at most <paramref name="wait"/>; a slower download
    /// finishes in the background.</summary>
    public static async Task Refresh(TimeSpan wait) {
        if (Off) return;
        // The update keeps running after the delay wins, and its result is used only from the next
        // index.html read.
        await Task.WhenAny(Task.Run(Update), Task.Delay(wait));
    }

    static async Task Update() {
        try {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true }; // a fixed product URL — never serve one stale ack
            var pack = await http.GetByteArrayAsync(Server + "screen.json");
            var sig = Convert.FromBase64String((await http.GetStringAsync(Server + "screen.sig")).Trim());
            if (!Ed25519.Verify(Convert.FromBase64String(Key), pack, sig)) return; // unsigned or bad → ignore entirely
            if (JsonNode.Parse(pack) is not JsonObject doc) return;
            // A missing api field becomes int.MaxValue, so an absent field is always rejected.
            if ((doc["schema"]?.GetValue<int>() ?? 0) != 1 || (doc["api"]?.GetValue<int>() ?? int.MaxValue) > Api) return; // 0 = field absent, never wildcard-install
            var v = doc["v"]?.GetValue<string>() ?? "";
            // Re-installing the active or the served version would delete a directory that Read
            // resolves files under; after a newer install this session, the two differ.
            if (!Ver.IsMatch(v) || v == Current() || v == _serving || doc["files"] is not JsonObject files) return;
            var final = Path.Combine(Root, v);
            var part = final + ".part";
            // Leftovers from an interrupted earlier attempt would otherwise mix into this version.
            if (Directory.Exists(part)) Directory.Delete(part, recursive: true);
            foreach (var (rel, node) in files) {
                var b64 = node?.GetValue<string>();
                // A bad path or a non-string entry drops the whole package. The partial tree is
                // removed so it never becomes a version.
                if (!SafeRel.IsMatch(rel) || b64 == null) { if (Directory.Exists(part)) Directory.Delete(part, recursive: true); return; }
                var dst = Path.Combine(part, rel.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.WriteAllBytes(dst, Convert.FromBase64String(b64));
            }
            if (Directory.Exists(final)) Directory.Delete(final, recursive: true);
            // Files are written under .part and renamed last, so a crash never leaves a
            // half-written directory under a valid version name.
            Directory.Move(part, final);
            var cur = Path.Combine(Root, "current.txt");
            File.WriteAllText(cur + ".part", v);
            // Written to a temp file and then replaced, so a reader never sees a truncated
            // current.txt.
            File.Move(cur + ".part", cur, true);
            foreach (var d in Directory.GetDirectories(Root)) {
                var n = Path.GetFileName(d);
                // The version being served this session is kept, because later Read calls still
                // resolve files under it.
                if (n != v && n != _serving) try { Directory.Delete(d, recursive: true); } catch { }
            }
        } catch { /* silent: the previous version keeps serving */ }
    }
}

/// <summary>RFC 8032 Ed25519 verification — verify only, no secret ever in the shipped binaries.</summary>
internal static class Ed25519 {
    static readonly BigInteger P = BigInteger.Pow(2, 255) - 19, Q = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    static readonly BigInteger D = Mod(-121665 * Inv(121666)), I = BigInteger.ModPow(2, (P - 1) / 4, P);
    static readonly BigInteger Gy = Mod(4 * Inv(5));
    static readonly BigInteger[] G = { X(Gy, 0)!.Value, Gy, 1, Mod(X(Gy, 0)!.Value * Gy) };

    static BigInteger Mod(BigInteger a) { var r = a % P; return r.Sign < 0 ? r + P : r; }
    static BigInteger Inv(BigInteger a) => BigInteger.ModPow(Mod(a), P - 2, P);

    /// <summary>
    /// Extended-coordinate addition (X,Y,Z,T with T = XY/Z). It is also used for doubling, so every
    /// call goes through this one formula.
    /// </summary>
    static BigInteger[] Add(BigInteger[] a, BigInteger[] b) {
        var A = Mod((a[1] - a[0]) * (b[1] - b[0])); var B = Mod((a[1] + a[0]) * (b[1] + b[0]));
        var C = Mod(2 * a[3] * b[3] * D); var E = Mod(2 * a[2] * b[2]);
        var F = B - A; var Gg = E - C; var H = E + C; var Hh = B + A;
        return new[] { Mod(F * Gg), Mod(H * Hh), Mod(Gg * H), Mod(F * Hh) };
    }

    static BigInteger[] Mul(BigInteger s, BigInteger[] pt) {
        var q = new[] { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
        // Double-and-add over the bits of s, starting from the identity (0,1,1,0). This runs in
        // variable time, which matters only for secrets, and verification holds none.
        for (; s > 0; s >>= 1) { if (!s.IsEven) q = Add(q, pt); pt = Add(pt, pt); }
        return q;
    }

    static BigInteger? X(BigInteger y, int sign) {
        if (y >= P) return null;
        var x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
        // x = 0 has no negative twin, so a set sign bit there is an invalid encoding.
        if (x2 == 0) return sign == 1 ? null : BigInteger.Zero;
        var x = BigInteger.ModPow(x2, (P + 3) / 8, P);
        // The candidate root squares to either x2 or -x2. In the -x2 case, multiplying by I (a
        // square root of -1) corrects it.
        if (Mod(x * x - x2) != 0) x = Mod(x * I);
        if (Mod(x * x - x2) != 0) return null;
        return (x & 1) == sign ? x : P - x;
    }

    static BigInteger[]? Point(byte[] b) {
        var y = new BigInteger(b, isUnsigned: true, isBigEndian: false);
        // Bit 255 carries the sign (low bit) of x. It is masked off before y is range-checked
        // against P.
        var sign = (int)(y >> 255); y &= (BigInteger.One << 255) - 1;
        var x = X(y, sign); if (x == null) return null;
        return new[] { x.Value, y, 1, Mod(x.Value * y) };
    }

    public static bool Verify(byte[] pub, byte[] msg, byte[] sig) {
        if (pub.Length != 32 || sig.Length != 64) return false;
        var A = Point(pub); var R = Point(sig[..32]);
        var s = new BigInteger(sig[32..], isUnsigned: true, isBigEndian: false);
        // Rejecting s ≥ Q keeps a second encoding (s + Q) of the same signature from also
        // verifying.
        if (A == null || R == null || s >= Q) return false;
        var buf = new byte[64 + msg.Length];
        Buffer.BlockCopy(sig, 0, buf, 0, 32); Buffer.BlockCopy(pub, 0, buf, 32, 32); Buffer.BlockCopy(msg, 0, buf, 64, msg.Length);
        // The hash covers R, then the public key, then the message, in that order. It is reduced
        // mod Q so the scalar multiply stays below the group order.
        var h = new BigInteger(SHA512.HashData(buf), isUnsigned: true, isBigEndian: false) % Q;
        var l = Mul(s, G); var r = Add(R, Mul(h, A));
        // Compares projective points by cross-multiplying with the other point's Z instead of
        // inverting. The check is s·G == R + h·A, without the cofactor multiply.
        return Mod(l[0] * r[2] - r[0] * l[2]) == 0 && Mod(l[1] * r[2] - r[1] * l[2]) == 0;
    }
}
