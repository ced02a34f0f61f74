/*
 * Flattens a list of subfleets into one aircraft collection, linking each aircraft to its parent
 * subfleet and that subfleet's fares.
 */
using System.Collections.Generic;
using LiteDB;

namespace Acars.Models;

public class SubfleetCollection : List<Subfleet>
{
    [BsonIgnore]
    public AircraftCollection Aircraft
    {
        get
        {
            // Rebuilt on every read, and the aircraft objects themselves are changed in place.
            var aircraft = new AircraftCollection();
            foreach (var subfleet in this)
            {
                foreach (var aircraftItem in subfleet.Aircraft)
                {
                    aircraftItem.SetSubfleet(subfleet);
                    aircraftItem.Fares = subfleet.Fares;
                    aircraft.Add(aircraftItem);
                }
            }

            return aircraft;
        }
    }
}
