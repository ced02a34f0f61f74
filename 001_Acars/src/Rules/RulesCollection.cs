/*
 * Loads and runs the airline's rules. LoadRules rebuilds the list from Lua scripts on disk,
 * pairing each script with a remote rule's parameters. EvaluateAll then passes every data sample
 * to each loaded rule. LoadRules must run before evaluation, because the list starts empty and
 * each reload replaces the rule objects along with their timing state.
 */
using System.Collections.Generic;
using System.IO;
using Acars.Models;
using Acars.Rules.Lua;
using Acars.Services;
using Acars.SimClient;
using Acars.Utils;
using NLog;

namespace Acars.Rules
{
    /// <summary>
    /// The rules of the airline's config: each Lua script in the downloaded config folder whose
    /// ScriptInfo Name is the id of a remote rule, run with that rule's parameters.
    /// </summary>
    public class RulesCollection : IRulesCollection
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly PirepService _pirepService;
        private readonly List<Rule> _rules = new();

        public RulesCollection(PirepService pirepService)
        {
            _pirepService = pirepService;
        }

        /// <summary>
        /// When two scripts share an id, both are loaded but this indexer returns the first.
        /// </summary>
        public Rule this[string id] => _rules.Find(r => r.Id == id);

        public Rule this[int index]
        {
            get => _rules[index];
            set => _rules[index] = value;
        }

        public int Count => _rules.Count;

        public void LoadRules(RuleCollection rules)
        {
            // The list is cleared first, so a null rule set or a missing config folder leaves no
            // rules rather than stale ones.
            _rules.Clear();
            if (rules == null || !Directory.Exists(Files.ConfigPath))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(Files.ConfigPath, "*.lua", SearchOption.AllDirectories))
            {
                RuleScript script;
                try
                {
                    script = new RuleScript(file);
                }
                catch (System.Exception ex)
                {
                    // A script that fails to load is logged and skipped, so one bad file does not
                    // stop the rest.
                    Log.Error($"Skipping rule script {file}: {ex.Message}");
                    continue;
                }

                var remote = rules[script.Id];
                // Scripts with no matching remote rule are left out, which is why the log line
                // compares loaded rules against remote ones.
                if (remote == null)
                {
                    continue;
                }

                script.RuleParams = remote;
                _rules.Add(script);
            }

            Log.Info($"Loaded {_rules.Count} of {rules.Count} rules");
        }

        /// <summary>
        /// Logs each violation on the PIREP; true when any rule was violated by this sample.
        /// </summary>
        public bool EvaluateAll(Pirep pirep, AcarsDataRequest acarsData, AcarsDataRequest prevAcarsData)
        {
            var violated = false;
            // The loop does not stop at the first violation, so each rule broken by a sample gets
            // its own log entry.
            foreach (var rule in _rules)
            {
                if (!rule.Evaluate(acarsData, pirep.AircraftFeatures, pirep.State))
                {
                    continue;
                }

                violated = true;
                _pirepService.AddAcarsLog(pirep, acarsData, $"Rule violated: {rule.Name} ({rule.RuleParams.Points} points)");
            }

            return violated;
        }
    }
}
