/*
 * Declares the steps that take a PIREP from start or resume through cancelling, completion, fare
 * and field validation, and asynchronous filing.
 */
using Acars.Controllers;
using Acars.Events;
using Acars.Models;
using AcarsLib.Enums;
using Prism.Events;

namespace Acars.Controllers;

public interface IPirepController
{
    void ActionButtonEventHandler(string actionButtonText);
    /// <summary>
    /// resumingFlight defaults to false, so StartPirep(pirep) is a fresh start.
    /// </summary>
    void StartPirep(Pirep pirep, bool resumingFlight = false);
    void ResumePirep(Pirep pirep);
    void CancelPirep(Pirep pirep);
    void FlightComplete(Pirep pirep);
    bool ValidateFares(Pirep pirep);
    bool ValidatePirepFields(Pirep pirep);
    Task FileReport(Pirep pirep);
}
