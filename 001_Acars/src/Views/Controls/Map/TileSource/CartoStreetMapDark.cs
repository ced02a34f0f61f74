/*
 * Builds a map tile layer of dark-styled street tiles, fetched over HTTP in the global spherical
 * Mercator tiling, with attribution to the tile and map data providers.
 */
using System;
using System.IO;
using BruTile;
using BruTile.Predefined;
using BruTile.Web;
using Mapsui.Layers;

namespace Acars.Views.Controls.Map.TileSource
{
    public class CartoStreetMapDark
    {
        public static TileLayer CreateTileLayer(string? userAgent = null)
        {
            if (userAgent == null)
            {
                // For a process named "Acars.exe", the default becomes "user-agent-of-Acars".
                userAgent = $"user-agent-of-{Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName)}";
            }

            return new TileLayer(CreateTileSource(userAgent)) { Name = "CartoStreetMapDark" };
        }

        private static readonly Attribution OpenStreetMapAttribution = new Attribution(
            "Map tiles by Carto, under CC BY 3.0. Data by OpenStreetMap, under ODbL.",
            "https://carto.com/basemaps/");

        private static HttpTileSource CreateTileSource(string userAgent)
        {
            // The {s} placeholder is filled from the subdomains "a", "b" and "c". The {z}, {x} and
            // {y} placeholders are the tile's zoom level and column and row indices.
            return new HttpTileSource(new GlobalSphericalMercator(),
                "https://cartodb-basemaps-{s}.global.ssl.fastly.net/dark_all/{z}/{x}/{y}.png",
                new[] { "a", "b", "c" }, name: "OpenStreetMap", attribution: OpenStreetMapAttribution,
                userAgent: userAgent);
        }
    }
}
