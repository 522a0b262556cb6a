/*
 * Gives the server a service-registration hook for the plugin, but it registers nothing and leaves
 * the collection unchanged.
 */
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace JellyThumb;

public class PluginServiceRegistrator : IPluginServiceRegistrator
{
    public void RegisterServices(IServiceCollection serviceCollection,
                                  IServerApplicationHost applicationHost) { }
}
