namespace AcarsLib.Enums
{
    /// <summary>
    /// Whether the sim manager is tracking a flight; the controller sets Running once data flows.
    /// </summary>
    public enum AcarsStates
    {
        Stopped,
        Running
    }
}
