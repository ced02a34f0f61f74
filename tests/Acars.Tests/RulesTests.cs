/*
 * Writes a Lua rule under Files.ConfigPath/rules and loads it through RulesCollection against a
 * list of remote rules. It then evaluates samples with RulesService against an Enroute PIREP held
 * in the AppStateManager that both share.
 */
using Acars.Models;
using Acars.Rules;
using Acars.Services;
using Acars.SimClient;
using Acars.Utils;
using AcarsLib.Enums;
using Prism.Events;
using Xunit;

namespace Acars.Tests;

/// <summary>
/// An airline rule in Lua, loaded from the downloaded config folder and evaluated during a flight.
/// </summary>
public class RulesTests
{
    [Fact]
    public void LuaRuleIsViolatedBySpeedBelowTenThousandFeetAndLoggedOnThePirep()
    {
        Directory.CreateDirectory(Files.ConfigPath / "rules");
        File.WriteAllText(Files.ConfigPath / "rules" / "speed.lua", """
            ScriptInfo = { Name = "SPEED_10K", Points = 1, Repeatable = false, DelayTime = 0, Cooldown = 0 }
            function Evaluate()
                return Data.PlaneAltitude < 10000 and Data.AirspeedIndicated > 250
            end
            """);

        var state = new AppStateManager(new EventAggregator());
        // The PIREP service gets the same state that RulesService gets, so a breach is logged on
        // state.Pirep.
        var collection = new RulesCollection(new PirepService(state, null, null, new EventAggregator()));
        // Only SPEED_10K has a script, so NOT_IN_CONFIG is left out.
        collection.LoadRules(new RuleCollection
        {
            new() { RemoteId = "SPEED_10K", Points = 10, DelayTime = 0 },
            new() { RemoteId = "NOT_IN_CONFIG" }
        });
        var rules = new RulesService(state, null, collection);
        state.Pirep = new Pirep { State = PirepState.Enroute };

        var slow = new AcarsDataRequest { PlaneAltitude = 8000, AirspeedIndicated = 240 };
        var fast = new AcarsDataRequest { PlaneAltitude = 8000, AirspeedIndicated = 290 };

        Assert.Equal(1, collection.Count);
        // The remote list's 10 points replace the script's 1.
        Assert.Equal(10, collection["SPEED_10K"].RuleParams.Points);
        // 240 kt is under the limit; the second argument is the previous sample, null for the
        // first.
        Assert.False(rules.EvaluateAll(slow, null));
        // A fast sample after a slow one is a breach, and the PIREP gets a log entry naming the
        // rule.
        Assert.True(rules.EvaluateAll(fast, slow));
        Assert.Contains(state.Pirep.Logs, l => l.Log.Contains("SPEED_10K"));
        // Not repeatable: the same breach later counts no more.
        Assert.False(rules.EvaluateAll(fast, fast));
    }
}
