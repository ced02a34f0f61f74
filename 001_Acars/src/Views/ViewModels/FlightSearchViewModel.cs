/*
 * Searches flights through the API client and exposes the current result page to the view.
 * Commands build a FlightQueryDto from the entered ICAO codes or for bids. FindFlights sends it
 * and stores the returned list and paging metadata. The paging commands change the page number on
 * the stored Query and send it again. A ConfigLoaded event decides whether only bids may be
 * searched and loads the bids right away.
 */
using System.Collections.ObjectModel;
using Acars.ApiClient;
using Acars.Events;
using Acars.Models;
using Acars.Models.Dto;
using AcarsLib.ApiClient.Dto;
using LiteDB;
using NLog;
using Prism.Commands;
using Prism.Events;

namespace Acars.Views.ViewModels
{
  public class FlightSearchViewModel : ViewModelBase
  {
    private readonly IApiClient _apiClient;
    private readonly IEventAggregator _events;
    private string? _departureIcao;
    private string? _arrivalIcao;
    private bool _bidsOnly;
    private bool _showFlightSearch;
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private ObservableCollection<Flight>? _flights;
    private MetaDto _page;
    private FlightQueryDto _query;
    private string? _pageLabel;

    public DelegateCommand? SearchFlights { get; set; }
    public DelegateCommand? GetBids { get; set; }
    public DelegateCommand? ClearSearch { get; set; }
    public DelegateCommand? PreviousPage { get; set; }
    public DelegateCommand? NextPage { get; set; }

    public string? DepartureIcao
    {
      get => _departureIcao;
      set => SetProperty(ref _departureIcao, value);
    }

    public string? ArrivalIcao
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

    public ObservableCollection<Flight>? Flights
    {
      get => _flights;
      set => SetProperty(ref _flights, value);
    }

    public FlightQueryDto Query
    {
      get => _query;
      set => SetProperty(ref _query, value);
    }

    public MetaDto Page
    {
      get => _page;
      set => SetProperty(ref _page, value);
    }

    public string? PageLabel
    {
      get => _pageLabel;
      set => SetProperty(ref _pageLabel, value);
    }

    // Constructor
    public FlightSearchViewModel(IEventAggregator events, IApiClient apiClient)
    {
      _apiClient = apiClient;
      _events = events;
      Flights = new ObservableCollection<Flight>();
      SearchFlights = new DelegateCommand(SearchFlightsCommand);
      GetBids = new DelegateCommand(GetBidsCommand);
      ClearSearch = new DelegateCommand(ClearSearchCommand);
      PreviousPage = new DelegateCommand(LoadPreviousPage);
      NextPage = new DelegateCommand(LoadNextPage);
      RegisterListeners();
    }

    private void RegisterListeners()
    {
      // In bids-only mode the search panel is hidden; either way the bids list is loaded once the
      // configuration arrives.
      _events.GetEvent<ConfigLoaded>().Subscribe(config =>
      {
        BidsOnly = config.BidsOnly;
        ShowFlightSearch = !config.BidsOnly;
        // This query is not stored in Query, so paging does not continue from it.
        FindFlights(new FlightQueryDto { GetBids = true });
      });

      _events.GetEvent<FlightSearchClicked>().Subscribe(_ =>
      {
        // Outside bids-only mode a click leaves the current list as it is.
        if (BidsOnly)
          FindFlights(new FlightQueryDto { GetBids = true });
      });
    }

    private void SearchFlightsCommand()
    {
      Query = new FlightQueryDto
      {
        DepartureIcao = DepartureIcao,
        ArrivalIcao = ArrivalIcao
      };
      // Bids-only mode forces GetBids onto every typed search.
      if (BidsOnly)
        Query.GetBids = true;

      FindFlights(Query);
    }

    private void GetBidsCommand()
    {
      Query = new FlightQueryDto
      {
        GetBids = true
      };
      FindFlights(Query);
    }

    private void ClearSearchCommand()
    {
      // Resets inputs, query and paging; the existing collection is cleared rather than replaced.
      DepartureIcao = "";
      ArrivalIcao = "";
      Query = null;
      Page = null;
      PageLabel = "";
      Flights.Clear();
    }

    /// <summary>
    /// A failed call empties the list but keeps the previous Page, and PageLabel changes only when
    /// Page is set. With CurrentPage 2 and LastPage 5 the label reads 'page 2/5', and a LastPage of
    /// 0 gives an empty label.
    /// </summary>
    private async Task FindFlights(FlightQueryDto query)
    {
      try
      {
        var flights = await _apiClient.Flights(query);
        Page = flights.MetaDto;
        // A new collection is assigned, so the bound list is swapped in one property change.
        Flights = new ObservableCollection<Flight>(flights.Data);
      }
      catch (Exception)
      {
        Flights = new ObservableCollection<Flight>();
      }

      if (Page != null)
      {
        PageLabel = Page.LastPage == 0 ? "" : $"page {Page.CurrentPage}/{Page.LastPage}";
      }
    }

    private void LoadPreviousPage()
    {
      if (Query == null || Page == null)
        return;
      if (!Page.HasPreviousPage)
        return;

      // Page numbers come from the last result's metadata; going back from page 3 asks for page 2
      // with the same filters.
      Query.Page = Page.CurrentPage - 1;
      FindFlights(Query);
    }

    private async void LoadNextPage()
    {
      if (Query == null || Page == null)
        return;
      if (!Page.HasNextPage)
        return;

      // Going forward from page 3 asks for page 4 with the same filters.
      Query.Page = Page.CurrentPage + 1;
      FindFlights(Query);
    }
  }
}
