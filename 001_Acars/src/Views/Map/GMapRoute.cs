/*
 * Subclasses the GMap.NET WPF route and passes its latitude/longitude points straight to the base
 * constructor.
 */
using GMap.NET;
using System.Collections.Generic;

namespace Acars.Views.Map
{
    public class GMapRoute : global::GMap.NET.WindowsPresentation.GMapRoute
    {
        public GMapRoute(IEnumerable<PointLatLng> points) : base(points)
        {

        }
    }
}
