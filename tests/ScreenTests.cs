/*
 * Exercises Screen against a throwaway data folder. The static constructor points XDG_DATA_HOME at
 * a random temp path before Screen's Root is read. Install lays out version folders and
 * current.txt by hand, and Listen starts a loopback HTTP server that Refresh reaches through
 * SCREEN_SERVER. Read tests show which version and paths are served, and Refresh tests show that a
 * badly signed package or a silent server leaves the installed version in place.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

// Screen's state is static, so all of its tests stay in this one class and run one after another.
public class ScreenTests {
    static readonly string Root;

    static ScreenTests() {
        // Set before Screen is first used, so Root lands in a fresh folder and not in the user's own.
        var home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // Reading the private field also runs Screen's static setup, which happens after the
        // variable above is set.
        Root = (string)typeof(Screen).GetField("Root", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
    }

    /// <summary>Writes a version whose files hold "v:rel" and, when current, names it in current.txt.</summary>
    static void Install(string v, bool current = true) {
        // js/app.txt exists only so a test can show that a file present on disk can still be
        // refused.
        foreach (var rel in new[] { "index.html", "js/app.js", "js/app.txt" }) {
            var p = Path.Combine(Root, v, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, v + ":" + rel);
        }
        // With current false, current.txt keeps naming the earlier version, so the new folder sits
        // on disk without being current.
        if (current) File.WriteAllText(Path.Combine(Root, "current.txt"), v);
    }

    static string? Text(string rel) => Screen.Read(rel) is { } b ? Encoding.UTF8.GetString(b) : null;

    [Fact]
    public void ReadServesTheVersionPinnedByIndexHtml() {
        Install("aaaaaa1");
        Assert.Equal("aaaaaa1:index.html", Text("index.html"));
        Assert.Equal("aaaaaa1:js/app.js", Text("js/app.js"));
        Install("bbbbbb2");
        // Installing bbbbbb2 alone doesn't move js/app.js; only the next read of index.html
        // switches the pinned version.
        Assert.Equal("aaaaaa1:js/app.js", Text("js/app.js"));
        Assert.Equal("bbbbbb2:index.html", Text("index.html"));
        Assert.Equal("bbbbbb2:js/app.js", Text("js/app.js"));
    }

    [Fact]
    public void ReadRefusesUnsafePaths() {
        Install("aaaaaa1", current: false);
        Install("bbbbbb2");
        Assert.NotNull(Text("index.html"));
        // aaaaaa1 exists on disk, yet a path climbing out of the current version is refused, as
        // are backslashes and the .txt file.
        Assert.Null(Text("../aaaaaa1/index.html"));
        Assert.Null(Text("js\\app.js"));
        Assert.Null(Text("js/app.txt"));
    }

    [Fact]
    public void ReadGivesNullWithoutAValidCurrentVersion() {
        Install("cccccc3");
        File.Delete(Path.Combine(Root, "current.txt"));
        Assert.Null(Text("index.html"));
        // Install writes both the folder and current.txt, yet the upper-case name still gives
        // null.
        Install("CCCCCC3");
        Assert.Null(Text("index.html"));
        File.WriteAllText(Path.Combine(Root, "current.txt"), "dddddd4");
        Assert.Null(Text("index.html"));
    }

    /// <summary>An HttpListener on a free loopback port, with SCREEN_SERVER pointed at it.</summary>
    static HttpListener Listen() {
        // Port 0 lets the system pick a free port, and the probe is stopped so HttpListener can
        // bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Environment.SetEnvironmentVariable("SCREEN_SERVER", prefix);
        return listener;
    }

    [Fact]
    public async Task RefreshDownloadsAndRefusesAPackageTheReleaseKeyDidNotSign() {
        Install("aaaaaa1");
        Assert.NotNull(Text("index.html"));
        var pack = Encoding.UTF8.GetBytes("{\"schema\":1,\"api\":1,\"v\":\"eeeeee5\",\"files\":{\"index.html\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("new")) + "\"}}");
        // A valid signature, but over another message, so it cannot match this package.
        var sig = Encoding.UTF8.GetBytes(Convert.ToBase64String(Ed25519Tests.Sig));
        var asked = new List<string>();
        using var listener = Listen();
        _ = Task.Run(async () => {
            while (true) {
                var c = await listener.GetContextAsync();
                lock (asked) asked.Add(c.Request.Url!.AbsolutePath);
                var body = c.Request.Url.AbsolutePath == "/screen.json" ? pack : sig;
                await c.Response.OutputStream.WriteAsync(body);
                c.Response.Close();
            }
        });
        await Screen.Refresh(TimeSpan.FromSeconds(10));
        // The package is fetched before its signature, and nothing else is asked for.
        Assert.Equal(new[] { "/screen.json", "/screen.sig" }, asked);
        Assert.False(Directory.Exists(Path.Combine(Root, "eeeeee5")));
        Assert.Equal("aaaaaa1", File.ReadAllText(Path.Combine(Root, "current.txt")));
        Assert.Equal("aaaaaa1:index.html", Text("index.html"));
    }

    [Fact]
    public async Task RefreshReturnsAfterItsWaitWhenTheServerNeverAnswers() {
        Install("aaaaaa1");
        Assert.NotNull(Text("index.html"));
        using var listener = Listen();
        // The request is taken but never answered, so Refresh can only end by its own wait.
        var taken = listener.GetContextAsync();
        var clock = Stopwatch.StartNew();
        await Screen.Refresh(TimeSpan.FromMilliseconds(200));
        Assert.InRange(clock.Elapsed, TimeSpan.FromMilliseconds(150), TimeSpan.FromSeconds(5));
        // Shows that Refresh did reach the server before giving up.
        Assert.Same(taken, await Task.WhenAny(taken, Task.Delay(TimeSpan.FromSeconds(5))));
        Assert.Equal("aaaaaa1:js/app.js", Text("js/app.js"));
    }
}
