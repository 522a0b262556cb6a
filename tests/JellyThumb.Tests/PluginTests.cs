using System.Net;
using System.Runtime.Loader;
using Newtonsoft.Json.Linq;
using Xunit;

// The plug-in keeps its cache folder in a static, and a loaded JavaScript Injector changes every start.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JellyThumb.Tests;

public class PluginTests
{
    /// <summary>
    /// The whole line the plug-in must put into index.html; tests compare lines against it exactly.
    /// </summary>
    private const string Tag = "<script plugin=\"JellyThumb\" src=\"/JellyThumb/jellythumb.js\" defer></script>";

    [Fact]
    public async Task StartPatchesIndexOnceAndPrunesOldFrames()
    {
        using var server = new Server();
        // A stale compressed copy of the page, which starting must delete.
        File.WriteAllText(server.Index + ".gz", "stale");
        string old = Path.Combine(server.Cache, "old.jpg"), fresh = Path.Combine(server.Cache, "fresh.jpg");
        File.WriteAllText(old, "");
        File.WriteAllText(fresh, "");
        // Fifteen days old, so pruning must remove it while the fresh frame stays.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-15));

        server.Start();
        // Starting twice checks that the tag is not added again.
        server.Start();

        var lines = File.ReadAllLines(server.Index);
        Assert.Single(lines, l => l.Contains("plugin=\"JellyThumb\""));
        Assert.Equal(Tag, lines[Array.IndexOf(lines, "</body>") - 1]);
        Assert.False(File.Exists(server.Index + ".gz"));
        // Pruning may finish after Start returns, so this waits up to 5 s (50 × 100 ms).
        for (var i = 0; i < 50 && File.Exists(old); i++) await Task.Delay(100);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
    }

    [Fact]
    public async Task ServesTheEmbeddedScript()
    {
        using var server = new Server();
        var response = await server.Start().GetAsync("/JellyThumb/jellythumb.js");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/javascript", response.Content.Headers.ContentType?.MediaType);
        // The served bytes must equal the repository's script file exactly.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Server.Repo, "src/web/jellythumb.js")), await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task CutsCachesAndServesAFrame()
    {
        using var server = new Server();
        var client = server.Start();
        var frame = $"/JellyThumb/frame?id={server.VideoId}&pos=14&ApiKey=key";

        var response = await client.GetAsync(frame);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("image/jpeg", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal("public, max-age=3600", response.Headers.CacheControl?.ToString());
        var jpeg = await response.Content.ReadAsByteArrayAsync();
        // Finds the baseline start-of-frame marker FF C0; the width is the big-endian pair at
        // offsets 7 and 8 after it.
        var sof = Enumerable.Range(2, jpeg.Length - 9).First(i => jpeg[i] == 0xFF && jpeg[i + 1] == 0xC0);
        Assert.Equal(320, jpeg[sof + 7] << 8 | jpeg[sof + 8]);
        // The frame asked at 14 s is expected in the cache under 10.
        Assert.True(File.Exists(Path.Combine(server.Cache, $"{server.VideoId}_10.jpg")));
        // With the video gone, the same bytes can only come from the cache.
        File.Delete(server.Video);
        Assert.Equal(jpeg, await client.GetByteArrayAsync(frame));
    }

    [Fact]
    public async Task FrameAnswersBadIdsUnknownItemsAndMissingFrames()
    {
        using var server = new Server();
        var client = server.Start();
        async Task<HttpStatusCode> Get(string query) => (await client.GetAsync("/JellyThumb/frame?" + query)).StatusCode;

        Assert.Equal(HttpStatusCode.BadRequest, await Get("id=abc"));
        // Without ApiKey=key the host signs nothing in, so the answer is 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await Get($"id={server.VideoId}&pos=0"));
        Assert.Equal(HttpStatusCode.NotFound, await Get($"id={Guid.NewGuid()}&ApiKey=key"));
        // Position 100 lies past the 30 s video, so there is no frame.
        Assert.Equal(HttpStatusCode.NotFound, await Get($"id={server.VideoId}&pos=100&ApiKey=key"));
        // None of the failed requests may leave a file in the cache.
        Assert.Empty(Directory.GetFiles(server.Cache));
        File.Delete(server.Video);
        Assert.Equal(HttpStatusCode.NotFound, await Get($"id={server.VideoId}&pos=0&ApiKey=key"));
    }

    [Fact]
    public async Task CancellingAFrameRequestStopsItsFfmpeg()
    {
        using var server = new Server();
        var encoder = Path.Combine(Path.GetDirectoryName(server.Cache)!, "slow-ffmpeg");
        // The script writes its process id beside itself, then execs sleep, so that id stays the
        // sleeping process.
        File.WriteAllText(encoder, "#!/bin/sh\necho $$ > \"$0.pid\"\nexec sleep 60\n");
        File.SetUnixFileMode(encoder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var cancel = new CancellationTokenSource();
        var request = server.Start(encoder).GetAsync($"/JellyThumb/frame?id={server.VideoId}&ApiKey=key", cancel.Token);
        var pid = 0;
        // Polls up to 5 s for the id file to hold a number.
        for (var i = 0; i < 50 && !int.TryParse(File.Exists(encoder + ".pid") ? File.ReadAllText(encoder + ".pid") : "", out pid); i++)
            await Task.Delay(100);
        Assert.NotEqual(0, pid);

        cancel.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => request);
        // On Linux /proc/{pid} disappears once the process is gone.
        for (var i = 0; i < 50 && Directory.Exists($"/proc/{pid}"); i++) await Task.Delay(100);
        Assert.False(Directory.Exists($"/proc/{pid}"));
    }

    [Fact]
    public void UninstallRemovesTheTagLine()
    {
        using var server = new Server();
        server.Start();
        Assert.Contains(Tag, File.ReadAllText(server.Index));

        Plugin.Instance!.OnUninstalling();

        // Uninstall must restore the page to exactly the host's shipped copy.
        Assert.Equal(Server.StandInPage, File.ReadAllText(server.Index));
    }

    [Fact]
    public void RegistersWithTheJavaScriptInjectorWhenItIsLoaded()
    {
        using var server = new Server();
        JObject.Parse("{}"); // ScriptInjector finds Newtonsoft.Json among the loaded assemblies
        var injector = new AssemblyLoadContext("JavaScriptInjector", isCollectible: true);
        try
        {
            // Reads the injector's static script list by reflection from the separately loaded
            // assembly.
            var scripts = (Dictionary<string, JObject>)injector
                .LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "Jellyfin.Plugin.JavaScriptInjector.dll"))
                .GetType("Jellyfin.Plugin.JavaScriptInjector.PluginInterface")!.GetField("Scripts")!.GetValue(null)!;

            server.Start();

            var script = Assert.Single(scripts).Value;
            Assert.Equal(Plugin.Instance!.Id + "-loader", script.Value<string>("id"));
            Assert.False(script.Value<bool>("requiresAuthentication"));
            Assert.Contains("'/JellyThumb/jellythumb.js'", script.Value<string>("script"));
            // With the injector present, the plug-in registers a script instead of editing
            // index.html.
            Assert.Equal(Server.StandInPage, File.ReadAllText(server.Index));
            Plugin.Instance.OnUninstalling();
            Assert.Empty(scripts);
        }
        finally
        {
            // Unloading keeps the injector from changing later tests' starts.
            injector.Unload();
        }
    }
}
