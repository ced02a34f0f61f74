namespace AcarsLib.Enums
{
    /// <summary>
    /// Fare type as the airline's server numbers it.
    /// </summary>
    public enum FareType
    {
        Passenger = 0,
        Cargo = 1,
        Mixed = 2
    }
}
