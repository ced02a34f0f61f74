/*
 * Loads and saves rules, and evaluates them all against current and previous samples.
 */
using Acars.Models;
using Acars.SimClient;

namespace Acars.Services.Interface;

public interface IRulesService
{
    RuleCollection Load();
    void Save(RuleCollection rules);
    bool EvaluateAll(AcarsDataRequest acarsData, AcarsDataRequest prevAcarsData);
}
