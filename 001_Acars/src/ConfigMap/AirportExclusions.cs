/*
 * Loads airport ICAO patterns from an XML file and answers whether a given ICAO matches any of
 * them. The constructor settles the file path, then adds the ICAO attribute of every Airport
 * element to an in-memory list. A missing or unreadable file is logged and leaves the list empty,
 * so nothing is excluded. Instance creates one object on first access and reuses it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Xml.Linq;
using Acars.Utils;
using NLog;

namespace Acars.ConfigMap
{
    public class AirportExclusions
    {
        /// <summary>
        /// Static and shared by every instance; assign it before the first construction to read a
        /// different file, otherwise the constructor fills in the default and keeps it.
        /// </summary>
        public static string FilePath;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static AirportExclusions instance;
        private IList<string> Airports { get; } = new List<string>();

        public static AirportExclusions Instance
        {
            get
            {
                // Created lazily on first access, after which every read returns the same object,
                // so the file is read once unless the public constructor is called directly.
                if (instance != null) return instance;
                instance = new AirportExclusions();
                return instance;
            }
        }

        public AirportExclusions()
        {
            // set default path if not set, primarily used for the airport import utility
            if (string.IsNullOrEmpty(FilePath))
            {
                FilePath = Files.AircraftConfigs / "AirportExclusions.xml";
            }

            ReadExclusionsFile();
        }

        private void ReadExclusionsFile()
        {
            if (!File.Exists(FilePath))
            {
                Log.Error("AirportExclusions.xml does not exist");
                return;
            }
            
            XDocument xml;
            try
            {
                xml = XDocument.Load(FilePath);
            }
            catch (Exception ex)
            {
                Log.Error("Could not load AirportExclusions: " + ex.Message);
                return;
            }

            if (xml == null)
            {
                Log.Error("Could not load exclusions file");
                return;
            }

            // query all the airport entries
            foreach (var airport in xml.Descendants("Airport"))
            {
                var icao = airport.AttributeIgnoreCase("ICAO");
                Airports.Add(icao.Value);
            }
        }

        /// <summary>
        /// Returns true IF the airport should be EXCLUDED
        /// Entries may contain wildcards and are compared case insensitively
        /// </summary>
        public bool IsAirportExcluded(string icao)
        {
            foreach (var ident in Airports)
            {
                // MatchesSimpleExpression treats * and ? as wildcards and ignores case by default,
                // so an entry "K*" matches "kjfk". The first match returns true, and an empty list
                // returns false.
                if (FileSystemName.MatchesSimpleExpression(ident, icao))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
