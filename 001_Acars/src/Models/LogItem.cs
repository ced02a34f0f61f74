namespace Acars.Models;

/// <summary>
/// A line of the flight log; AddToPirep also sends it to the server.
/// </summary>
public class LogItem
{
    public DateTime DateTime { get; set; }
    public string Log { get; set; }
    public bool AddToPirep { get; set; }
}
