/*
 * A map marker for the local aircraft. It wraps the current AcarsDataRequest in a PlayerViewModel,
 * which is the data context. UpdateAcarsData passes each new sample to that same view model
 * instead of building a new one.
 */
namespace Acars.Resources
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using Acars.SimClient;
    using Acars.ViewModels.Map;

    /// <summary>
    /// Interaction logic for PlaneMarker.xaml
    /// </summary>
    public partial class PlaneMarker : UserControl
    {
        private readonly PlayerViewModel playerViewModel;

        public PlaneMarker(AcarsDataRequest acarsData)
        {
            InitializeComponent();
            
            playerViewModel = new PlayerViewModel(acarsData);
            
            this.DataContext = playerViewModel;
        }

        public void UpdateAcarsData(AcarsDataRequest acarsData)
        {
            playerViewModel.UpdateAcarsData(acarsData);
        }
    }
}
