/*
 * Reverse geocoding for templates. The dependency describes a downloadable city list. Location
 * resolves it once, builds a geocoder from the text file in the resolved folder, and answers
 * nearest-place lookups with that place's ASCII name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Valbera.Core.Plugins;
using Valbera.Integration.Plugins.Dependencies;
using MultiParse;
using ReverseGeocoding;

namespace Valbera.Core.PathTemplates
{
    public class LocationDependency : IPluginDependency
    {
        public string Name => "cities1000";

        public string Version => "2020-12-13";

        public bool IsDynamicLibrary => false;
        
        public List<PluginDependencyResource> Resources => new List<PluginDependencyResource>()
        {
            new PluginDependencyResource()
            {
                Uri = new Uri("https://cdn.resources.example/resources/cities1000.2020-12-13.zip")
            }
        };
    }

    public static class Location
    {
        /// <summary>
        /// Created on the first await and shared by every later call, so the download and the file
        /// load happen once per process.
        /// </summary>
        private static readonly AsyncLazy<ReverseGeocoder> Geocoder = new(async () =>
        {
            var resolver = new PluginDependencyResolver(ValberaServiceProvider.Current.HttpClientFactory);
            var resolved = await resolver.Resolve(new LocationDependency(), null, CancellationToken.None);
           
            // Builds the geocoder on a pool thread, since loading the file is synchronous.
            return await Task.Run(() => new ReverseGeocoder(Path.Combine(resolved.AbsoluteFolderPath, "cities1000.txt"), null)); 
        });

        public static async Task<string> GetLocation(double latitude, double longitude)
        {
           return (await Geocoder).GetNearestPlace(latitude, longitude).AsciiName;
        }   
    }
}
