/*
 * Sets up the plugin when the server constructs it. It publishes the instance and a cache folder
 * through static properties, starts a background prune of old cached JPEGs, and has ScriptInjector
 * make the web client load the script served at /JellyThumb/jellythumb.js. Uninstalling undoes
 * that injection by plugin name and ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using JellyThumb.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using Microsoft.Extensions.Logging;

namespace JellyThumb;

public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    public static Plugin? Instance { get; private set; }
    /// <summary>
    /// Holds an empty string until the constructor runs and then the folder path under the server
    /// cache path, which the constructor also creates.
    /// </summary>
    public static string ThumbnailCache { get; private set; } = "";

    private readonly ILogger<Plugin> _logger;

    public override string Name => "JellyThumb";
    public override Guid Id => Guid.Parse("c8d4e6f2-a1b3-4c5d-8e9f-0a1b2c3d4e5f");
    public override string Description => "On-demand video timeline thumbnails — no pre-scanning required.";

    public Plugin(IApplicationPaths appPaths, IXmlSerializer xmlSerializer,
        ILogger<Plugin> logger) : base(appPaths, xmlSerializer)
    {
        Instance = this;
        _logger = logger;
        ThumbnailCache = Path.Combine(appPaths.CachePath, "jellythumb");
        Directory.CreateDirectory(ThumbnailCache);

        // Prune frames older than 14 days on startup — fire-and-forget
        Task.Run(() =>
        {
            try
            {
                // Runs on a pool thread, so construction does not wait for it. A file last written
                // 15 days ago is deleted and one written 13 days ago stays; a failure is only
                // logged.
                foreach (var f in Directory.GetFiles(ThumbnailCache, "*.jpg"))
                    if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-14))
                        File.Delete(f);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "[JellyThumb] Cache prune failed");
            }
        });

        // An empty stylesheet path means no stylesheet tag and no stylesheet loader are added.
        ScriptInjector.Inject(Name, Id.ToString(),
            "/JellyThumb/jellythumb.js",
            "",
            appPaths, logger);
    }

    public override void OnUninstalling()
    {
        ScriptInjector.Remove(Name, Id.ToString(), ApplicationPaths, _logger);
        base.OnUninstalling();
    }

    public IEnumerable<PluginPageInfo> GetPages() =>
        Array.Empty<PluginPageInfo>();
}
