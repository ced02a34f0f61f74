namespace AcarsLib.Enums
{
    /// <summary>
    /// Fixed wing or rotorcraft; the clients' spellings are aliases.
    /// </summary>
    public enum AircraftType
    {
        Plane = 0,
        Default = Plane,
        AIRLINER = Plane,
        Helicopter = 1,
        ROTORCRAFT = Helicopter
    }
}
