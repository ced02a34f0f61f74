/*
 * Keeps the in-progress PIREP in the local "pireps" collection and syncs it with the API. Position
 * and log entries are appended to the PIREP's lists under the static Pirep.Lock. API calls that
 * prefile, update or file are serialised with the Pirep.ThreadLock semaphore, always released in a
 * finally block. StartPirep prefiles and sends the flight plan, SendUpdatesToApi pushes
 * accumulated data, and File confirms the remote status before filing. File then marks the PIREP
 * Filed and saves it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Acars.ApiClient;
using Acars.Database;
using Acars.Events;
using Acars.Models;
using Acars.SimClient;
using AcarsLib.Errors;
using AcarsLib.Enums;
using AcarsLib.Models;
using AcarsLib.Utils;
using LiteDB;
using NLog;
using Prism.Events;
using Sentry;

namespace Acars.Services
{
    public class PirepService
    {
        private readonly IApiClient _apiClient;
        private readonly AppStateManager _appStateManager;
        private readonly DatabaseInterface _database;
        private readonly IEventAggregator _events;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the UTC time of the last SendUpdatesToApi run that completed all four uploads.
        /// </summary>
        private DateTime? _lastAcarsDataTime;
        private const string _tableName = "pireps";
        
        public PirepService(AppStateManager appStateManager, IApiClient apiClient, DatabaseInterface database, IEventAggregator events)
        {
            _apiClient = apiClient;
            _appStateManager = appStateManager;
            _database = database;
            _events = events;
        }

        /// <summary>
        /// Returns the first stored PIREP, or whatever GetFirstEntryFromCollection gives for an
        /// empty table. A cast failure is reported to Sentry with the collection listing and yields
        /// null.
        /// </summary>
        public Pirep Load()
        {
            try
            {
                ILiteCollection<Pirep> pirepCollection = _database.GetCollection<Pirep>(_tableName);
                return _database.GetFirstEntryFromCollection(pirepCollection);
            }
            catch (InvalidCastException ex)
            {
                var collections = _database.GetCollectionsAsString(_tableName);
                SentryMetrics.CaptureException(ex, SentryLevel.Error, null, collections);
                return null;
            }
        }

        public void Save(Pirep pirep)
        {
            // Taken so a save does not run while another thread is adding entries or fields under
            // the same lock.
            lock (Pirep.Lock)
            {
                _database.Save(_tableName, pirep.Id, pirep);
            }
        }
        
        
        /// <summary>
        /// Only RequestError is turned into null. Other exceptions reach the caller, and File
        /// treats a null result as a missing remote PIREP.
        /// </summary>
        public async Task<RemotePirep> GetPirepFromApi(string pirepId)
        {
            try
            {
                return await _apiClient.GetPirep(pirepId);
            }
            catch (RequestError ex)
            {
                Log.Error("Error retrieving PIREP " + pirepId + ": " + ex.Message);
                return null;
            }
        }
        
        /// <summary>
        /// The flight plan is sent even when the prefile returns false.
        /// </summary>
        public async Task StartPirep(Pirep pirep)
        {
            await Prefile(pirep);
            SendFlightPlanToApi(pirep);
        }

        public async Task<bool> Prefile(Pirep pirep)
        {
            // A PIREP with a remote id counts as prefiled without an API call.
            if (!string.IsNullOrEmpty(pirep.RemoteId))
            {
                return true;
            }
            
            bool prefilled;
            try
            {
                await Pirep.ThreadLock.WaitAsync();
                prefilled = await _apiClient.PirepPrefile(pirep);
            }
            finally
            {
                Pirep.ThreadLock.Release();
            }

            _appStateManager.AddLog("PIREP Prefiled: " + pirep.RemoteId);
            return prefilled;
        }
        
        
        /// <summary>
        /// Aircraft state is updated for every non-null sample, even one that is then skipped as a
        /// duplicate. A sample equal to the last stored one is not appended. Otherwise its Order is
        /// the list length before adding: with 3 entries, the new one gets Order 3. An empty list
        /// or a null last entry gives Order 0.
        /// </summary>
        public void AddAcarsData(Pirep pirep, AcarsDataRequest acarsData)
        {
            if (acarsData == null)
            {
                return;
            }
            pirep.Aircraft.UpdateState(acarsData);
            

            bool insert = true;
            int numAcarsData = 0;
            if (pirep.Acars.Count > 0)
            {
                var lastAcar = pirep.Acars[pirep.Acars.Count - 1];
                if (lastAcar != null)
                {
                    if (acarsData.Equals(lastAcar.AcarsData))
                    {
                        insert = false;
                    }
                    else
                    {
                        // Order is the position's place in the list, counting from 0.
                        numAcarsData = pirep.Acars.Count;
                    }
                }
            }

            if (!insert)
            {
                return;
            }
            
            var acars = new Models.Acars()
            {
                PirepId = pirep.Id,
                PirepRemoteId = pirep.RemoteId,
                AcarsData = acarsData,
                Order = numAcarsData,
                Distance = Math.Round(pirep.ActualDistance, 2),
                Exported = false,
                CreatedAt = DateTime.UtcNow.ToString("o"),
                Phase = pirep.Phase
            };
            
            lock(Pirep.Lock)
            {
                pirep.Acars.Add(acars);
            }
        }

        /// <summary>
        /// With overwrite false, an existing non-null value is kept. The check and the set happen
        /// under one lock, so no other holder of Pirep.Lock can change the field between them.
        /// </summary>
        public void AddField(Pirep pirep, string key, string value, bool overwrite = true)
        {
            lock(Pirep.Lock)
            {
                if (!overwrite && pirep.GetField(key) != null)
                {
                    return;
                }
                pirep.SetField(key, value);
            }
        }

        /// <summary>
        /// Every pair overwrites an existing field, all under a single lock acquisition.
        /// </summary>
        public void AddFields(Pirep pirep, Dictionary<string, string> fields)
        {
            lock (Pirep.Lock)
            {
                foreach (KeyValuePair<string, string> kvp in fields)
                {
                    pirep.SetField(kvp.Key, kvp.Value);
                }
            }
        }

        public bool FieldExists(Pirep pirep, string key)
        {
            if (pirep.GetField(key) == null)
            {
                return false;
            }

            return true;
        }
        
        public void AddAcarsLog(Pirep pirep, AcarsDataRequest acarsData, string log)
        {
            // A null log string is not filtered, only an empty one.
            if (acarsData == null || log == "")
            {
                return;
            }
            
            _appStateManager.AddLog(log, true);
            
            // Log entries go to the separate Logs list and carry no Order, Phase or remote id,
            // unlike position entries.
            var acarsLog = new Models.Acars()
            {
                PirepId = pirep.Id,
                AcarsData = acarsData,
                Log = log,
                Exported = false,
                CreatedAt = DateTime.UtcNow.ToString("o")
            };
            
            lock (Pirep.Lock)
            {
                pirep.Logs.Add(acarsLog);
            }
        }

        /// <summary>
        /// Holds ThreadLock for the whole sequence: prefile if needed, then the PIREP update,
        /// fields, logs and positions in that order. It calls the API's prefile directly because
        /// Prefile would take ThreadLock again. Any exception is logged and reported as false.
        /// </summary>
        public async Task<bool> SendUpdatesToApi(Pirep pirep)
        {
            try
            {
                await Pirep.ThreadLock.WaitAsync();
                
                if (string.IsNullOrEmpty(pirep.RemoteId))
                {
                    if (!await _apiClient.PirepPrefile(pirep))
                    {
                        return false;
                    }
                }

                await _apiClient.PirepUpdate(pirep);
                await _apiClient.PirepFields(pirep);
                await _apiClient.SendAcarsLogs(pirep);
                await _apiClient.SendAcarsPositions(pirep);

                _lastAcarsDataTime = DateTime.UtcNow;
            } catch(Exception ex)
            {
                _appStateManager.AddLog("There was an error updating this PIREP: " + ex.Message);
                return false;
            } finally
            {
                Pirep.ThreadLock.Release();
            }

            return true;
        }

        
        /// <summary>
        /// Filing proceeds only when the remote PIREP is Pending or PrefileReady. Any other remote
        /// status is treated as already filed, and the local state is set to Filed and saved so the
        /// app moves on. Otherwise all pending data is sent first, then the file request is made
        /// under ThreadLock.
        /// </summary>
        public async Task<bool> File(Pirep pirep)
        {
            var remotePirep = await GetPirepFromApi(pirep.RemoteId);
            if (remotePirep == null)
            {
                _appStateManager.ErrorMessage("This PIREP is missing remotely, contact your admin!");
                return false;
            }

            if (remotePirep.PirepStatus != PirepStatus.Pending && remotePirep.PirepStatus != PirepStatus.PrefileReady)
            {
                _appStateManager.MessageBox("Already filed!", "This PIREP has already been filed");
                _events.GetEvent<StateMachineFire>().Publish(Triggers.Filing);
                pirep.State = PirepState.Filed;
                Save(pirep);
                return true;
            }
            
            try
            {
                if (!await SendUpdatesToApi(pirep))
                {
                    return false;
                }
            } catch (Exception ex)
            {
                _appStateManager.MessageBox("Error Sending Data", "Error sending data to file the PIREP, try again");
                Log.Error("Error sending data to file PIREP, ex=" + ex.Message);
                return false;
            }
            
            try
            {
                await Pirep.ThreadLock.WaitAsync();
                if (!await _apiClient.PirepFile(pirep))
                {
                    _appStateManager.AddLog("Error filing PIREP!", true);
                    return false;
                }
            } catch (RequestError ex)
            {
                _appStateManager.AddLog("Error filing PIREP, " + ex.Message, true);
                return false;
            }
            finally
            {
                Pirep.ThreadLock.Release();
            }

            // The state machine is triggered and the state saved only after the API accepted the
            // filing.
            _events.GetEvent<StateMachineFire>().Publish(Triggers.Filing);
            pirep.State = PirepState.Filed;
            Save(pirep);
            return true;
        }

        public void SendFlightPlanToApi(Pirep pirep)
        {
            // Only a plan loaded from a file and holding at least one point is sent.
            if (pirep.FlightPlan == null)
            {
                return;
            }
            
            if (!pirep.FlightPlan.LoadedFromFile || pirep.FlightPlan.Points.Count == 0)
            {
                return;
            }

            lock (Pirep.Lock)
            {
                _apiClient.PirepFlightPlan(pirep);
            }
        }

        public void Delete(Pirep pirep)
        {
            // Removes only the local record, by local id. The remote PIREP is untouched.
            if (pirep == null)
            {
                return;
            }
            Log.Info($"Removing PIREP from local db, id={pirep.Id}, remoteId={pirep.RemoteId}");
            _database.Delete<Pirep>(_tableName, pirep.Id);
        }
    }
}
