/*
 * Holds the user's own pin on the map. It keeps the latest AcarsDataRequest and mirrors its
 * heading into a bindable Rotation.
 */
using Acars.SimClient;

namespace Acars.ViewModels.Map
{
    /// <summary>
    /// Viewmodel for the user pin
    /// </summary>
    public class PlayerViewModel : ViewModelBase
    {
        public AcarsDataRequest AcarsData { get; set; }

        private int _rotation;

        public int Rotation
        {
            get => _rotation;
            set => SetProperty(ref _rotation, value);
        }

        public PlayerViewModel(AcarsDataRequest acarsData)
        {
            UpdateAcarsData(acarsData);
        }

        public void UpdateAcarsData(AcarsDataRequest acarsData)
        {
            AcarsData = acarsData;
            // The null request is still stored, but Rotation keeps its last value instead of being
            // reset.
            if (AcarsData == null) return;
            Rotation = acarsData.Heading;
        }
    }
}
