/*
 * Makes the web client load a plugin script, first through the JavaScript Injector plugin when its
 * assembly is loaded, otherwise by writing tags into the web client's index.html. The index.html
 * path tags what it adds with the plugin name, so a second run leaves the file alone and Remove
 * can strip those lines. Reflection finds the injector and Newtonsoft.Json at runtime, so the code
 * compiles without referencing either.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace JellyThumb;

public static class ScriptInjector
{
    public static void Inject(string pluginName, string pluginId,
                               string scriptSrc, string cssSrc,
                               MediaBrowser.Common.Configuration.IApplicationPaths appPaths,
                               ILogger logger)
    {
        // The loader snippet is built before either path is tried, but only the injector
        // registration uses it; the index.html path writes its own tags.
        var loaderScript = BuildLoaderScript(pluginName, scriptSrc, cssSrc);

        // ── 1. Register directly with JavaScript Injector plugin (preferred — no index.html gymnastics) ──
        if (TryRegisterWithJsInjector(pluginName, pluginId, loaderScript, logger))
        {
            logger.LogInformation("[{Plugin}] Registered via JavaScript Injector plugin.", pluginName);
            // Returning here skips the index.html fallback, which runs only when registration
            // reports false.
            return;
        }

        // ── 2. Patch index.html directly (fallback for standalone installs) ──
        TryPatchIndexHtml(pluginName, scriptSrc, cssSrc, appPaths, logger);
    }

    /// <summary>
    /// Returns true only when RegisterScript returns the boolean true. A missing assembly, type,
    /// method or JSON parser, a non-bool result, or any exception gives false, so the caller falls
    /// back.
    /// </summary>
    private static bool TryRegisterWithJsInjector(string pluginName, string pluginId,
                                                    string loaderScript, ILogger logger)
    {
        try
        {
            // Searches the assemblies of every load context, so one loaded into a context other
            // than this plugin's is still found; the first whose full name contains the injector
            // name, ignoring case, is used.
            var jsInjectorAssembly = System.Runtime.Loader.AssemblyLoadContext.All
                .SelectMany(ctx => ctx.Assemblies)
                .FirstOrDefault(a => a.FullName?.Contains(
                    "Jellyfin.Plugin.JavaScriptInjector",
                    StringComparison.OrdinalIgnoreCase) ?? false);
            if (jsInjectorAssembly == null) return false;

            var pluginInterface = jsInjectorAssembly
                .GetType("Jellyfin.Plugin.JavaScriptInjector.PluginInterface");
            if (pluginInterface == null) return false;

            // The entry ID is the plugin ID plus "-loader", and the anonymous object's property
            // names become the JSON field names as written.
            var payloadJson = JsonSerializer.Serialize(new
            {
                id = pluginId + "-loader", name = pluginName + " loader",
                script = loaderScript, enabled = true, requiresAuthentication = false,
                pluginId, pluginName, pluginVersion = "1.0.0.0",
            });

            // PluginInterface.RegisterScript takes a Newtonsoft.Json JObject,
            // so the JObject type is loaded from the already loaded Newtonsoft assembly.
            var newtonsoftAssembly = System.Runtime.Loader.AssemblyLoadContext.All
                .SelectMany(ctx => ctx.Assemblies)
                .FirstOrDefault(a => a.FullName?.StartsWith("Newtonsoft.Json",
                    StringComparison.OrdinalIgnoreCase) ?? false);
            // Without a loaded Newtonsoft.Json the payload cannot become the JObject that
            // RegisterScript takes, so registration is abandoned.
            if (newtonsoftAssembly == null) return false;

            // JObject.Parse(string) -> JObject — deserialize JSON directly into JObject
            var jObjectParseMethod = newtonsoftAssembly
                .GetType("Newtonsoft.Json.Linq.JObject")
                ?.GetMethod("Parse", new[] { typeof(string) });
            // Invoking with a null target calls the static Parse; a missing type or method leaves
            // jObj null through the null-conditional chain.
            var jObj = jObjectParseMethod?.Invoke(null, new object[] { payloadJson });
            if (jObj == null) return false;

            // RegisterScript is looked up by name alone and called statically with the single
            // JObject; if several overloads shared that name, GetMethod would throw and the catch
            // would turn that into false.
            var result = pluginInterface.GetMethod("RegisterScript")
                ?.Invoke(null, new object?[] { jObj });

            return result is bool ok && ok;
        }
        catch (Exception ex)
        {
            // Logged only at debug level, and the caller then patches index.html instead.
            logger.LogDebug(ex, "[{Plugin}] JavaScript Injector registration failed.", pluginName);
            return false;
        }
    }

    /// <summary>
    /// Inserts the script tag, preceded by a stylesheet tag when cssSrc is set, before each closing
    /// body tag, matched ignoring case. A file without one is written back unchanged.
    /// </summary>
    private static void TryPatchIndexHtml(string pluginName, string scriptSrc, string cssSrc,
                                            MediaBrowser.Common.Configuration.IApplicationPaths appPaths,
                                            ILogger logger)
    {
        try
        {
            var webPath = appPaths.WebPath;
            if (string.IsNullOrEmpty(webPath))
            {
                logger.LogWarning("[{Plugin}] WebPath empty.", pluginName);
                return;
            }

            var indexPath = Path.Combine(webPath, "index.html");
            if (!File.Exists(indexPath))
            {
                logger.LogWarning("[{Plugin}] index.html not found at {Path}.", pluginName, indexPath);
                return;
            }

            var html = File.ReadAllText(indexPath);
            // Any plugin="JellyThumb" attribute already in the file counts as patched, so restarts
            // add no duplicate tags.
            if (html.Contains($"plugin=\"{pluginName}\""))
            {
                logger.LogInformation("[{Plugin}] Already patched.", pluginName);
                return;
            }

            var scriptTag = $"<script plugin=\"{pluginName}\" src=\"{scriptSrc}\" defer></script>";

            var cssTag = string.IsNullOrEmpty(cssSrc) ? "" :
                         $"<link plugin=\"{pluginName}\" rel=\"stylesheet\" href=\"{cssSrc}\">";

            // With an empty cssSrc only the script tag goes in, for example <script
            // plugin="JellyThumb" src="/JellyThumb/jellythumb.js" defer></script>.
            var inject = (cssTag.Length > 0 ? cssTag + "\n" : "") + scriptTag;
            html = html.Replace("</body>", inject + "\n</body>", StringComparison.OrdinalIgnoreCase);
            File.WriteAllText(indexPath, html);

            // Delete any stale compressed copies so the updated file is served.
            foreach (var ext in new[] { ".gz", ".br" })
            {
                // Removes index.html.gz and index.html.br when present, since a precompressed copy
                // would still hold the old markup.
                var fp = indexPath + ext;
                if (File.Exists(fp))
                {
                    File.Delete(fp);
                    logger.LogInformation("[{Plugin}] Deleted stale {File}.", pluginName, Path.GetFileName(fp));
                }
            }

            logger.LogInformation("[{Plugin}] Patched index.html.", pluginName);
        }
        catch (UnauthorizedAccessException)
        {
            // A web folder the server may not write is reported at error level, pointing to the
            // injector plugin instead; nothing is thrown to the caller.
            logger.LogError(
                "[{Plugin}] Permission denied patching index.html. "
                + "Install Jellyfin-JavaScript-Injector for automatic injection: "
                + "https://plugins.example/jellyfin/10.9/manifest.json",
                pluginName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Plugin}] Failed to patch index.html.", pluginName);
        }
    }

    /// <summary>
    /// Undoes both paths, each in its own try so a failure in the first still lets the second run,
    /// and every error is swallowed. The injector call passes the plugin ID, while the index.html
    /// cleanup matches the plugin name.
    /// </summary>
    public static void Remove(string pluginName, string pluginId,
        MediaBrowser.Common.Configuration.IApplicationPaths appPaths, ILogger logger)
    {
        // Unregister from JS Injector if present — use plugin ID GUID, not name
        try
        {
            var jsInjectorAssembly = System.Runtime.Loader.AssemblyLoadContext.All
                .SelectMany(ctx => ctx.Assemblies)
                .FirstOrDefault(a => a.FullName?.Contains("Jellyfin.Plugin.JavaScriptInjector",
                    StringComparison.OrdinalIgnoreCase) ?? false);
            // The null-conditional calls make this a no-op when the assembly, type or method is
            // absent.
            var pluginInterface = jsInjectorAssembly?.GetType("Jellyfin.Plugin.JavaScriptInjector.PluginInterface");
            pluginInterface?.GetMethod("UnregisterAllScriptsFromPlugin")
              ?.Invoke(null, new object[] { pluginId });
        }
        catch { }

        // Remove index.html injection
        try
        {
            var webPath = appPaths.WebPath ?? "";
            var indexPath = Path.Combine(webPath, "index.html");
            if (!File.Exists(indexPath)) return;
            // Keeps only lines without plugin="name" and joins them back with newlines; a missing
            // index.html ends Remove quietly.
            var lines = File.ReadAllText(indexPath).Split('\n')
                            .Where(l => !l.Contains($"plugin=\"{pluginName}\"")).ToArray();
            File.WriteAllText(indexPath, string.Join('\n', lines));
        }
        catch { }
    }

    /// <summary>
    /// Builds a self-invoking JavaScript snippet that returns at once if a script tagged
    /// data-plugin with this name is already on the page. Otherwise it adds the stylesheet link
    /// when cssSrc is set and no matching link exists, then a deferred script tag, both to the
    /// document head.
    /// </summary>
    private static string BuildLoaderScript(string pluginName, string scriptSrc, string cssSrc)
    {
        // With an empty cssSrc this is empty, and the loader keeps only a blank line where the
        // stylesheet code would go.
        var cssLoader = string.IsNullOrEmpty(cssSrc) ? "" :
            $"\n        if (!document.querySelector('link[data-plugin=\"{pluginName}\"]')){{" +
            "\n            var l=document.createElement('link');l.rel='stylesheet';" +
            $"\n            l.href='{cssSrc}';l.setAttribute('data-plugin','{pluginName}');" +
            "\n            document.head.appendChild(l);" +
            "\n        }";
        return "(function(){" +
            $"\n        if(document.querySelector('script[data-plugin=\"{pluginName}\"]'))return;" +
            $"\n        {cssLoader}" +
            "\n        var s=document.createElement('script');" +
            $"\n        s.src='{scriptSrc}';s.defer=true;" +
            $"\n        s.setAttribute('data-plugin','{pluginName}');" +
            "\n        document.head.appendChild(s);" +
            "\n    })();";
    }
}
