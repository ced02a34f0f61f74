/*
 * Builds a FlightPlan from a local file or from SimBrief JSON, parsing both with a Reader backed
 * by the airport database. When parsing fails, the raw input is copied into the logs folder and
 * null is returned instead of throwing. Errors in opening the file or fetching from SimBrief are
 * not caught this way and reach the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Acars.AirportDatabase;
using Acars.ApiClient;
using Acars.Flightplans;
using Acars.Models;
using Acars.Utils;
using AcarsLib.Enums;
using AcarsLib.Enums.Helpers;
using AcarsLib.Utils;
using NLog;

namespace Acars.Services
{
    public class FlightService
    {
        private readonly AirportDatabase.AirportDatabase _airportDatabase;
        private readonly IApiClient _apiClient;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public FlightService(AirportDatabase.AirportDatabase airportDatabase, IApiClient apiClient)
        {
            _airportDatabase = airportDatabase;
            _apiClient = apiClient;
        }

        public FlightPlan LoadFlightPlanFromFile(string fileName)
        {
            Log.Info("Loading flightplan file " + fileName);
            var reader = new Reader(_airportDatabase);
            // The parser is chosen from the file extension, including the leading dot that
            // Path.GetExtension returns.
            FlightPlanType flightPlanType = FlightPlanTypeMapper.GetFlightPlanType(Path.GetExtension(fileName));

            using StreamReader sr = new StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read));
            try
            {
                return reader.ParseFlightPlan(flightPlanType, sr);
            } catch(Exception ex)
            {
                string fileNameOnly = Path.GetFileName(fileName);
                Log.Error("Copying errant flightplan file to logs/" + fileNameOnly + ", ex=" + ex.Message);
                // The reader is still open here. Opening it with FileShare.Read lets this copy
                // read the same file. The copy overwrites any earlier file of that name in logs.
                File.Copy(fileName, Files.LogsPath / fileNameOnly, true);
            }

            return null;
        }

        public async Task<FlightPlan> LoadFromSimbrief(SimBrief simBrief)
        {
            string json;
            try
            {
                json = await _apiClient.SimBriefFlightPlan(simBrief.Url);
            } catch (Exception ex)
            {
                // API failures propagate to the caller. Only parse failures are turned into a null
                // result.
                throw ex;
            }
            
            StreamReader stream = new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(json)));
            var reader = new Reader(_airportDatabase);

            try
            {
                // SimBrief data always uses the JSON_sbapi parser, whatever the plan's own format.
                // The SimBrief id is then stamped on the parsed plan.
                FlightPlan fp = reader.ParseFlightPlan(FlightPlanType.JSON_sbapi, stream);
                fp.SimbriefId = simBrief.Id;
                return fp;
            }
            catch(Exception ex)
            {
                // For id 123 the response text is written to logs/exported-123.xml.
                string fileName = "exported-" + simBrief.Id + ".xml";
                Log.Error("Copying errant flightplan file to logs/" + fileName + ", ex=" + ex.Message);
                try
                {
                    await File.WriteAllTextAsync(Files.LogsPath / fileName, json);
                }
                catch (Exception e)
                {
                    // A failed log write is only logged, so the method still returns null rather
                    // than throwing.
                    Log.Error("Could not write errored flight plan, err=" + e.Message);
                }
            }

            return null;
        }
    }
}
