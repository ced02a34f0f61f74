namespace Acars.Models;

/// <summary>
/// A distance as the server gives it (an object in its JSON); nothing reads its values yet.
/// </summary>
public class Distance
{
}
