/*
 * A WPF map marker for one remote flight report. The constructor wraps the RemotePirep in an
 * AcarsPlaneViewModel and makes it the data context. UpdatePirep sends later reports to that same
 * view model. Mouse enter and leave show and hide its description text.
 */
namespace Acars.Resources
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Acars.Models;
    using Acars.ViewModels.Map;

    /// <summary>
    /// Interaction logic for AcarsPlaneMarker.xaml
    /// </summary>
    public partial class AcarsPlaneMarker : UserControl
    {
        protected AcarsPlaneViewModel AcarsPlaneViewModel;
        
        public AcarsPlaneMarker(RemotePirep pirep)
        {
            InitializeComponent();

            AcarsPlaneViewModel = new AcarsPlaneViewModel(pirep);
            this.DataContext = AcarsPlaneViewModel;
        }

        public void UpdatePirep(RemotePirep pirep)
        {
            AcarsPlaneViewModel.UpdatePirep(pirep);
        }

        private void ShowDescription_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            AcarsPlaneViewModel.ShowDescriptionText = Visibility.Visible;
        }

        private void ShowDescription_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hidden, unlike Collapsed, keeps the description's layout space when the text is not
            // shown.
            AcarsPlaneViewModel.ShowDescriptionText = Visibility.Hidden;
        }
        
    }
}
