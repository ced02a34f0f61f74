/*
 * Provides shared helpers for map layers that hold a Mapsui map and its navigator. Aircraft
 * symbols are built from embedded PNG resources, each registered once in the bitmap registry and
 * cached in a static dictionary that all instances share. Marker lists are turned into a padded
 * bounding box from feature centroids and passed to the navigator, which can also center on a
 * point.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Acars.Views.Components;
using Mapsui;
using Mapsui.Geometries;
using Mapsui.Providers;
using Mapsui.Styles;
using Mapsui.Utilities;
using ModernWpf;
using NLog;

namespace Acars.Views.Controls.Map
{
    public class MapLayersBase
    {
        protected Mapsui.Map Map;
        protected INavigator Navigator;
        private static readonly Logger  Log   = LogManager.GetCurrentClassLogger();

        // string here is the full path inside the Acars.resources
        private static readonly ConcurrentDictionary<string,int> ImageCache = new();

        public MapLayersBase(Mapsui.Map map, INavigator navigator)
        {
            Map       = map;
            Navigator = navigator;
        }

        /// <summary>
        /// Returns the cached bitmap id for a resource, or registers it on first use. A
        /// registration failure is logged and rethrown, so the caller gets the exception and
        /// nothing is cached.
        /// </summary>
        protected static int GetIdForResource(string imagePath)
        {
            var resource = $"Acars.Resources.{imagePath}";
            if ( ImageCache.TryGetValue(resource, out var id) ) return id;

            try
            {
                // Resources are looked up in the assembly that defines LiveFlight.
                var stream = typeof(LiveFlight).GetTypeInfo().Assembly.GetManifestResourceStream(resource);
                id                  = Mapsui.Styles.BitmapRegistry.Instance.Register(stream);
                ImageCache[resource] = id;
            }
            catch (Exception ex)
            {
                Log.Error($"Failed registering Image {resource}, ex={ex.Message}");
                throw;
            }

            return id;
        }

        protected static SymbolStyle GetAircraftIcon(double heading)
        {
            string imageName = "aircraft.png";

            // The dark theme selects the white icon. Each variant is cached under its own resource
            // key.
            if ( ThemeManagerProxy.Current.ActualApplicationTheme == ApplicationTheme.Dark ) imageName = "aircraft-white.png";

            var id = GetIdForResource(imageName);
            var symbolStyle = new SymbolStyle 
            { 
                BitmapId = id, 
                // Map aircraft icon seems to small if symbol scale = 1
                // This value is better for the eyes.
                SymbolScale = 0.8,
                SymbolOffset = new Offset(0,0,true),
                SymbolRotation = heading
            };
            symbolStyle.Fill.Color = Color.White;
            symbolStyle.Outline.Color = Color.White;
            symbolStyle.Outline.Width = 1;
            symbolStyle.Line = null;
            return symbolStyle;
        }

        protected static BoundingBox GetBoundingBox(List<IFeature> markers)
        {
            // An empty or null list yields null, which ZoomToMarkers checks for.
            if ( markers == null || markers.Count == 0) return null;

            // Only each feature's bounding-box centroid counts, so a feature's extent beyond its
            // center is not included.
            var minX = markers.Min(f => f.Geometry.BoundingBox.Centroid.X);
            var minY = markers.Min(f => f.Geometry.BoundingBox.Centroid.Y);
            var maxX = markers.Max(f => f.Geometry.BoundingBox.Centroid.X);
            var maxY = markers.Max(f => f.Geometry.BoundingBox.Centroid.Y);

            var box =  new BoundingBox(minX,minY,maxX,maxY);
            // A box 100 wide gives Grow a horizontal amount of 3. A zero-width box gets no
            // padding.
            var horizontal = box.Width * .03; // .01 => 1%, .03 => 3%
            var vertical = box.Height * 0.03;

            return box.Grow(horizontal, vertical);
        }

        public void ZoomToMarkers(List<IFeature> markers)
        {
            // At least two markers are required, because a single marker would give a zero-size
            // box.
            if (markers == null || markers.Count < 2 || Map == null) return;

            var highlightedBox = GetBoundingBox(markers);
            if ( highlightedBox == null ) return;

            Navigator.NavigateTo(highlightedBox);
        }


        public void CenterOn(Point currentPosition)
        {
            // Convert.ToInt64(0.01) rounds to 0, so the duration passed is 0.
            Navigator.CenterOn(currentPosition, Convert.ToInt64(0.01), Easing.Linear);
        }
    }
}
