namespace AcarsLib.Enums
{
    /// <summary>
    /// A PIREP's state as the airline's server reports it ("state" in its JSON). A prefiled
    /// PIREP is in progress: the resume, file-report and file checks name that one state
    /// InProgress, Scheduled and PrefileReady.
    /// </summary>
    public enum PirepStatus
    {
        InProgress = 0,
        Scheduled = InProgress,
        PrefileReady = InProgress,
        Pending = 1,
        OnHold = 7
    }
}
