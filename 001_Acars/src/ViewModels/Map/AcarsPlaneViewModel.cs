/*
 * View model for another pilot's pin on the map, built from a RemotePirep. UpdatePirep replaces
 * the pirep, turns the pin to the reported heading and rebuilds a four-line description. It
 * ignores any pirep that has no position. Ident and Avatar read from the current Pirep and fall
 * back when it has no user.
 */
using System.Windows;
using Acars.Models;

namespace Acars.ViewModels.Map
{
    public class AcarsPlaneViewModel : ViewModelBase
    {
        public RemotePirep Pirep { get; set; }

        public string Ident
        {
            get
            {
                // A pirep with no user gives an empty ident instead of failing on the null user.
                if (Pirep.User == null) return "";
                return Pirep.User.Ident;
            }
        }

        public string Avatar
        {
            get
            {
                // A pirep with no user gets a fixed placeholder avatar image instead of a null
                // URL.
                if (Pirep.User == null) return "https://www.gravatar.com/avatar/00000000000000000000000000000000";
                return Pirep.User.Avatar;
            }
        }

        private int _rotation;

        public int Rotation
        {
            get => _rotation;
            set => SetProperty(ref _rotation, value);
        }

        private Visibility _showDescriptionText;

        public Visibility ShowDescriptionText
        {
            get => _showDescriptionText;
            set => SetProperty(ref _showDescriptionText, value);
        }

        private string _descriptionText;

        public string DescriptionText
        {
            get => _descriptionText;
            set => SetProperty(ref _descriptionText, value);
        }

        public AcarsPlaneViewModel(RemotePirep pirep)
        {
            // The description starts hidden. Nothing in this class shows it; ShowDescriptionText
            // is only changed through its public setter.
            ShowDescriptionText = Visibility.Hidden;
            UpdatePirep(pirep);
        }

        public void UpdatePirep(RemotePirep pirep)
        {
            // A null pirep, or one without a position, is dropped and the previous Pirep, rotation
            // and text stay in place. This also applies to the first call from the constructor.
            if (pirep?.Position == null)
            {
                return;
            }

            Pirep = pirep;
            // The heading goes straight into Rotation, so the pin turns by the reported heading in
            // whole degrees.
            Rotation = Pirep.Position.Heading;
            // A pin without a user leaves its part blank; Airline and Aircraft are assumed set.
            DescriptionText = Pirep.User?.Ident + " " + Pirep.User?.Name + "\n" +
                              Pirep.Airline.ICAO + Pirep.FlightNumber + " " + Pirep.Aircraft.Name + "\n" +
                              $"{Pirep.Position.Altitude} {Pirep.Position.GroundSpeed}\n" +
                              Pirep.DepartureIcao + " " + Pirep.ArrivalIcao;
        }
    }
}
