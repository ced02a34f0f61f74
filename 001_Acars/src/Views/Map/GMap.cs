/*
 * Subclasses the GMap.NET WPF map control, adding no behaviour.
 */
using GMap.NET;

namespace Acars.Views.Map
{
    public class GMap : global::GMap.NET.WindowsPresentation.GMapControl
    {
        public GMap() : base()
        {

        }
    }
}
