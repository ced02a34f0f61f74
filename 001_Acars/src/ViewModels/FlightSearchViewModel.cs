/*
 * Backs the flight search panel: it keeps the departure and arrival ICAO filters, a bids-only mode
 * taken from the loaded configuration, and the list of flights found. Searches start from a
 * BtnSearchFlights event or, in bids-only mode, from FlightSearchClicked; both end in FindFlights,
 * which copies the current filters into the query, asks the API client, and replaces Flights with
 * the result.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Acars.ApiClient;
using Acars.ApiClient.Requests;
using Acars.Events;
using Acars.Models;
using Newtonsoft.Json;
using NLog;
using Prism.Events;

namespace Acars.ViewModels
{
    public class FlightSearchViewModel : ViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IEventAggregator _events;
        private readonly IApiClient _apiClient;
        private string _departureIcao;
        private string _arrivalIcao;
        private bool _bidsOnly;
        private bool _showFlightSearch;
        private ObservableCollection<Flight> _flights;

        public string DepartureIcao
        {
            get => _departureIcao;
            set => SetProperty(ref _departureIcao, value);
        }
        
        public string ArrivalIcao
        {
            get => _arrivalIcao;
            set => SetProperty(ref _arrivalIcao, value);
        }

        public bool BidsOnly
        {
            get => _bidsOnly;
            set => SetProperty(ref _bidsOnly, value);
        }

        public bool ShowFlightSearch
        {
            get => _showFlightSearch;
            set => SetProperty(ref _showFlightSearch, value);
        }

        public ObservableCollection<Flight> Flights
        {
            get => _flights;
            set => SetProperty(ref _flights, value);
        }

        public FlightSearchViewModel(IEventAggregator events, IApiClient apiClient)
        {
            _apiClient = apiClient;
            _events = events;
            Flights = new ObservableCollection<Flight>();
            RegisterListeners();
        }

        private void RegisterListeners()
        {
            // ShowFlightSearch is kept as the inverse of BidsOnly, so the free search is offered
            // only when bids-only mode is off.
            _events.GetEvent<ConfigLoaded>().Subscribe(config =>
            {
                BidsOnly = config.BidsOnly;
                ShowFlightSearch = !config.BidsOnly;
            });
            
            _events.GetEvent<BtnSearchFlights>().Subscribe(FindFlights);

            // Outside bids-only mode this click does nothing here; inside it, a bid query runs at
            // once with the current filters.
            _events.GetEvent<FlightSearchClicked>().Subscribe(_ =>
            {
                    if (!BidsOnly)
                    {
                        return;
                    }

                    FindFlights(new FlightQuery
                    {
                        GetBids = true
                    });
            });
        }

        private async void FindFlights(FlightQuery query)
        {
            // A Clear query only empties the two filters and runs no search; Flights keeps its
            // previous contents.
            if (query.Clear)
            {
                DepartureIcao = "";
                ArrivalIcao = "";
                return;
            }

            // Bids-only mode forces GetBids even when the caller left it false.
            if (BidsOnly)
            {
                query.GetBids = true;
            }

            query.DepartureIcao = DepartureIcao;
            query.ArrivalIcao = ArrivalIcao;
            Logger.Debug($"Searching for flights: {query}");
            // A null reply becomes an empty list, so Flights ends up empty rather than null; a
            // fresh collection replaces the old one instead of being edited in place.
            var flights = await _apiClient.Flights(query) ?? new List<Flight>(0);
            Flights = new ObservableCollection<Flight>(flights);
        }
    }
}
