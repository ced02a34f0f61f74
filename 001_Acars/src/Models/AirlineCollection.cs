/*
 * A plain list of airlines that adds no members to List.
 */
namespace Acars.Models;

public class AirlineCollection : List<Airline>
{
}
