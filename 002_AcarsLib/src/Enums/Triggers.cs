namespace AcarsLib.Enums
{
    /// <summary>
    /// What moves a flight from one PirepState to the next in the state machine.
    /// </summary>
    public enum Triggers
    {
        Pushback,
        TaxiOut,
        Takeoff,
        Enroute,
        Approach,
        Final,
        Landed,
        TaxiIn,
        Arrived,
        Pause,
        Resume,
        Filing,
        FormReset
    }
}
