using System.Windows.Controls;

namespace Acars.Views
{
    /// <summary>
    /// The loaded flight plan's briefing.
    /// </summary>
    public partial class Briefing : UserControl
    {
        public Briefing()
        {
            InitializeComponent();
        }
    }
}
