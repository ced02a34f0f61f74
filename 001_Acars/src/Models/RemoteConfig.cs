using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;

using AcarsLib.Models;

namespace Acars.Models;
/// <summary>
/// Timer and distance properties keep their initializer values when the response omits the key; a
/// key that is present, even zero, replaces them. Reference-typed settings stay null when omitted.
/// </summary>
public class RemoteConfig : Model
{
    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; }

    [JsonPropertyName("splash_screen_banner")]
    public string SplashScreenBanner { get; set; }

    [JsonPropertyName("splash_screen_logo")]
    public string SplashScreenLogo { get; set; }

    [JsonPropertyName("dashboard_logo")]
    public string DashboardLogo { get; set; }

    [JsonPropertyName("discord_application_id")]
    public string DiscordApplicationId { get; set; }

    /// <summary>
    /// The primary color of the theme
    /// </summary>
    [DefaultValue("#0078D7")]
    [JsonPropertyName("primary_theme_color")]
    public string PrimaryThemeColor { get; set; }


    /// <summary>
    /// Flags without an initializer read as false when the key is absent, and a JSON null for any
    /// bool here fails deserialization.
    /// </summary>
    [JsonPropertyName("use_real_time")]
    public bool UseRealTime { get; set; }

    [JsonPropertyName("bids_only")]
    public bool BidsOnly { get; set; }

    /// <summary>
    /// The wire key comes from the attribute, so renaming the property leaves the JSON name
    /// unchanged.
    /// </summary>
    [JsonPropertyName("fares_required")]
    public bool RequireFaresEntry { get; set; }

    [JsonPropertyName("disable_free_flights")]
    public bool DisableFreeFlights { get; set; }

    [JsonPropertyName("free_flights_airline_aircraft_only")]
    public bool FreeFlightsAirlineAircraftOnly { get; set; }

    [JsonPropertyName("disable_tod_pause")]
    public bool DisableTodPause { get; set; }

    /// <summary>
    /// Require the engine to need stopped when entering the arrived phase.
    /// </summary>
    [JsonPropertyName("check_engine_for_arrived")]
    public bool CheckEngineStopForArrived { get; set; }

    /// <summary>
    /// The timer value for the ACARS update loop
    /// </summary>
    [JsonPropertyName("acars_update_timer")]
    public int AcarsUpdateTimer { get; set; } = 30;

    /// <summary>
    /// The report timer length for position reports when not in the air
    /// </summary>
    [JsonPropertyName("position_report_ground")]
    public int PositionReportGround { get; set; } = 30;

    /// <summary>
    /// The report timer length for position reports when in the air but under the transition level
    /// </summary>
    [JsonPropertyName("position_report_under_transition")]
    public int PositionReportUnderTransition { get; set; } = 60;

    /// <summary>
    /// The report timer length for position reports when in the air but above the transition level,
    /// but also excluding the arrived phase
    /// </summary>
    [JsonPropertyName("position_report_above_transition")]
    public int PositionReportAboveTransition { get; set; } = 120;

    /// <summary>
    /// The maximum distance the user can be away from the last point in order to resume a flight
    /// </summary>
    [JsonPropertyName("flight_resume_last_point_distance")]
    public int ResumeFlightLastPointDistance { get; set; } = 15;

    /// <summary>
    /// The default custom fields to add to the PIREP creation request
    /// </summary>
    [JsonPropertyName("fields")]
    public PirepFieldCollection Fields { get; set; }

    /// <summary>
    /// Null when the response omits "rules" or sends null, so readers must check before use.
    /// </summary>
    [JsonPropertyName("rules")]
    public RuleCollection Rules { get; set; }

    /// <summary>
    /// Null when "units" is absent or null, as with Rules.
    /// </summary>
    [JsonPropertyName("units")]
    public Units Units { get; set; }
}
