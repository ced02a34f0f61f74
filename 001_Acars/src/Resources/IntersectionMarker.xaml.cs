/*
 * A user control for an intersection point on the map. It is its own data context, so the XAML can
 * bind to PointColor directly. The GMapMarker it is given is only stored in a private field.
 */
using System.Windows.Media;

namespace Acars.Resources
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using GMap.NET.WindowsPresentation;
    using GMap.NET;
    using System.Runtime.CompilerServices;
    using System.Windows.Media.Effects;
    using Brush = System.Windows.Media.Brush;

    /// <summary>
    /// Interaction logic for IntersectionMarker.xaml
    /// </summary>
    public partial class IntersectionMarker : UserControl
    {
        /// <summary>
        /// A plain auto-property with no change notification, so the bindings are not told when it
        /// changes.
        /// </summary>
        public Brush PointColor { get; set; }
        
        private GMapMarker Marker;

        public IntersectionMarker(GMapMarker marker)
        {
            this.InitializeComponent();
            
            this.DataContext = this;

            Marker = marker;
        }
    }
}
