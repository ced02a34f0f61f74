namespace AcarsLib.Enums
{
    /// <summary>
    /// Connection state of the simulator client.
    /// </summary>
    public enum ConnectedState
    {
        Disconnected,
        Connecting,
        Connected
    }
}
