using System;
using System.Collections.Generic;

namespace AcarsLib.SimObjects
{
    public class FsAirportCollection : List<FsAirport>
    {
        public FsAirportCollection()
        {
        }

        /// <summary>
        /// Gets an airport based on its ID.  This can be its ICAO Code, IATA Code, or FAA Code if available.
        /// </summary>
        public FsAirport this [string ICAO]
        {
            get { return FindById(ICAO); }
        }

        /// <summary>
        /// Upper-cases the id, so it matches only codes stored in upper case. A null id throws.
        /// </summary>
        public FsAirport FindById(string id)
        {
            string findICAO = id.ToUpper();
            return Find(ap => ap != null && (ap.ICAO == findICAO || ap.IATA == findICAO || ap.FaaCode == findICAO));
        }
    }
}
