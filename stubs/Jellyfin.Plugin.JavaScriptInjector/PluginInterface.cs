// Stand-in for the JavaScript Injector plug-in, written from JellyThumb's calls to it:
// it keeps the list of registered scripts and does nothing more.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Jellyfin.Plugin.JavaScriptInjector;

public static class PluginInterface
{
    public static readonly Dictionary<string, JObject> Scripts = new();

    public static bool RegisterScript(JObject payload)
    {
        var id = payload.Value<string>("id");
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(payload.Value<string>("script"))) return false;
        Scripts[id] = payload;
        return true;
    }

    public static void UnregisterAllScriptsFromPlugin(string pluginId)
    {
        foreach (var id in Scripts.Where(s => s.Value.Value<string>("pluginId") == pluginId).Select(s => s.Key).ToList())
            Scripts.Remove(id);
    }
}
