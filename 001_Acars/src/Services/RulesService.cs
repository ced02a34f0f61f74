/*
 * Saves and loads custom rules in the local "rules" table. Evaluation is delegated to the shared
 * rules collection, which runs them against the app state's current PIREP.
 */
using System.Collections.Generic;
using System.Text.Json;
using Acars.Database;
using Acars.Models;
using Acars.Rules;
using Acars.Services.Interface;
using Acars.SimClient;

namespace Acars.Services
{
    public class RulesService: IRulesService
    {
        private readonly AppStateManager _appStateManager;
        private readonly DatabaseInterface _database;
        private const string _tableName = "rules";
        private readonly IRulesCollection _rulesCollection;
        
        public RulesService(AppStateManager appStateManager, DatabaseInterface database, IRulesCollection rulesCollection)
        {
            _appStateManager = appStateManager;
            _database = database;
            _rulesCollection = rulesCollection;
        }

        /// <summary>
        /// Wraps the stored list in a new RuleCollection, so later changes to it are not written
        /// back until Save is called.
        /// </summary>
        public RuleCollection Load()
        {
            var rules = _database.LoadAsList<Models.Rule>(_tableName);
            var rc = new RuleCollection();
            rc.AddRange(rules);

            return rc;
        }
        
        public void Save(RuleCollection rules) {
            _database.SaveCollection(_tableName, rules);
        }
        
        /// <summary>
        /// The current and previous samples are compared through the collection, using whatever
        /// PIREP app state holds at call time.
        /// </summary>
        public bool EvaluateAll(AcarsDataRequest acarsData, AcarsDataRequest prevAcarsData)
        {
            return _rulesCollection.EvaluateAll(_appStateManager.Pirep, acarsData, prevAcarsData);
        }
    }
}
