using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;

namespace JellyThumb.Tests;

/// <summary>A temporary data folder and a media folder with a 30 s video made by ffmpeg, for the stand-in host.
/// The video has 1000 chapters: ffmpeg reports them on its error output, more than a pipe holds.</summary>
public sealed class Server : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("jellythumb").FullName;
    private readonly List<IDisposable> _hosts = new();

    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    public static string StandInPage => File.ReadAllText(Path.Combine(Repo, "stubs/JellyfinHost/web/index.html"));

    public string Index => Path.Combine(_root, "data", "web", "index.html");
    public string Cache => Path.Combine(_root, "data", "cache", "jellythumb");
    public string Video => Path.Combine(_root, "media", "video.mp4");
    public string VideoId => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Video))).ToString();

    public Server()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Video)!);
        Directory.CreateDirectory(Cache);
        Directory.CreateDirectory(Path.GetDirectoryName(Index)!);
        var chapters = Path.Combine(_root, "chapters.txt");
        File.WriteAllText(chapters, ";FFMETADATA1\n" + string.Concat(Enumerable.Range(0, 1000)
            .Select(i => $"[CHAPTER]\nTIMEBASE=1/1000\nSTART={i * 30}\nEND={i * 30 + 30}\ntitle=Chapter {i + 1}\n")));
        using var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=duration=30:size=640x360:rate=10",
            "-i", chapters, "-map_chapters", "1", "-pix_fmt", "yuv420p", Video]);
        ffmpeg.WaitForExit();
    }

    /// <summary>Starts the host, which starts the plug-in and signs in ApiKey=key, and answers a client of it.</summary>
    public HttpClient Start(string? encoder = null)
    {
        var host = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("ApiKey", "key")
            .UseSetting("DataPath", Path.Combine(_root, "data")).UseSetting("MediaPath", Path.GetDirectoryName(Video))
            .UseSetting("EncoderPath", encoder ?? "ffmpeg"));
        _hosts.Add(host);
        return host.CreateClient();
    }

    public void Dispose()
    {
        foreach (var host in _hosts) host.Dispose();
        Directory.Delete(_root, true);
    }
}
