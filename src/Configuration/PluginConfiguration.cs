/*
 * Holds the plugin's settings, and it declares no options of its own.
 */
using MediaBrowser.Model.Plugins;

namespace JellyThumb.Configuration;
public class PluginConfiguration : BasePluginConfiguration { }
