/*
 * Declares a rule set indexed by id or position, loaded from a RuleCollection and evaluated
 * together.
 */
using Acars.Models;
using Acars.SimClient;

namespace Acars.Rules;

public interface IRulesCollection
{
    Rule this[string id] { get; }
    int Count { get; }
    void LoadRules(RuleCollection rules);
    bool EvaluateAll(Pirep pirep, AcarsDataRequest acarsData, AcarsDataRequest prevAcarsData);
    Rule this[int index] { get; set; }

}
