/*
 * A plain list of aircraft that adds no members of its own.
 */
namespace Acars.Models;

public class AircraftCollection : List<Aircraft>
{
}
