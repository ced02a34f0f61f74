using System.Windows.Controls;

namespace Acars.Views
{
    /// <summary>
    /// The place of the live map; the map controls are not part of the build.
    /// </summary>
    public partial class LiveMap : UserControl
    {
        public LiveMap()
        {
            InitializeComponent();
        }
    }
}
