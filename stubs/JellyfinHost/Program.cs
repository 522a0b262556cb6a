// Stand-in for the Jellyfin server: it does the host's part for the JellyThumb plug-in and no more.
// It gives the plug-in application paths under DataPath, a library of the files in MediaPath and an
// encoder at EncoderPath (settings, e.g. --DataPath=data), signs in the requests whose ApiKey query
// parameter is the ApiKey setting, starts it, routes its controller, serves WebPath as the web client
// and streams the library's videos.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using JellyThumb;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Serialization;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var data = Path.GetFullPath(config["DataPath"] ?? "data");
var webPath = Path.Combine(data, "web");
Directory.CreateDirectory(webPath);
var index = Path.Combine(webPath, "index.html");
if (!File.Exists(index)) File.Copy(Path.Combine(AppContext.BaseDirectory, "web", "index.html"), index);

var media = Path.GetFullPath(config["MediaPath"] ?? "media");
var library = Directory.Exists(media)
    ? Directory.GetFiles(media).ToDictionary(f => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(f))), f => new Video { Path = f })
    : new Dictionary<Guid, Video>();

var paths = Stand<IApplicationPaths>.Of(new()
{
    ["get_CachePath"] = _ => Path.Combine(data, "cache"),
    ["get_WebPath"] = _ => webPath,
    ["get_PluginsPath"] = _ => Path.Combine(data, "plugins"),
});
builder.Services.AddSingleton(paths);
builder.Services.AddSingleton(Stand<ILibraryManager>.Of(new()
{
    ["GetItemById"] = a => a![0] is Guid id && library.TryGetValue(id, out var v) ? v : null,
}));
builder.Services.AddSingleton(Stand<IMediaEncoder>.Of(new()
{
    ["get_EncoderPath"] = _ => config["EncoderPath"] ?? "ffmpeg",
}));
builder.Services.AddSingleton(Stand<IAuthorizationContext>.Of(new()
{
    ["GetAuthorizationInfo"] = a => Task.FromResult(new AuthorizationInfo
    {
        IsAuthenticated = config["ApiKey"] is { Length: > 0 } key && ((HttpRequest)a![0]!).Query["ApiKey"] == key,
    }),
}));
new PluginServiceRegistrator().RegisterServices(builder.Services, Stand<IServerApplicationHost>.Of(new()));
builder.Services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly);

var app = builder.Build();
foreach (var (id, video) in library) app.Logger.LogInformation("Video {Id}: {Path}", id, video.Path);
_ = new Plugin(paths, Stand<IXmlSerializer>.Of(new()), app.Services.GetRequiredService<ILogger<Plugin>>());

app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(webPath) });
app.MapGet("/Videos/{id:guid}/stream", (Guid id) => library.TryGetValue(id, out var v)
    ? Results.File(v.Path, "video/mp4", enableRangeProcessing: true) : Results.NotFound());
app.MapControllers();
app.Run();

/// <summary>An interface whose called members are given; every other member throws.</summary>
public class Stand<T> : DispatchProxy where T : class
{
    private Dictionary<string, Func<object?[]?, object?>> _members = new();

    public static T Of(Dictionary<string, Func<object?[]?, object?>> members)
    {
        var proxy = Create<T, Stand<T>>();
        ((Stand<T>)(object)proxy)._members = members;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        _members.TryGetValue(method!.Name, out var member) ? member(args) : throw new NotSupportedException(method.Name);
}
