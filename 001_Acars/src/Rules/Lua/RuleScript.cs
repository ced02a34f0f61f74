/*
 * Wraps one Lua file as a rule. The constructor runs the file in a hard-sandboxed MoonSharp
 * script, exposes the AcarsHelpers instance as the global Acars (which also receives Lua print
 * output), and reads the ScriptInfo table to fill Id and RuleParams. Each IsViolated call pushes
 * the current data, features and state into globals and calls the script's Evaluate function.
 */
using System;

namespace Acars.Rules.Lua
{
    public sealed class RuleScript : Rule
    {
        public sealed override string Id { get; }
        private readonly MoonSharp.Interpreter.Script _script;

        public RuleScript(string filePath)
        {
            var acarsHelpers = new AcarsHelpers(filePath);
            _script = new MoonSharp.Interpreter.Script(MoonSharp.Interpreter.CoreModules.Preset_HardSandbox)
            {
                Options =
                {
                    ScriptLoader = new MoonSharp.Interpreter.Loaders.FileSystemScriptLoader(),
                    DebugPrint = acarsHelpers.Log
                }
            };

            // Registers the types a script sees: AcarsHelpers (the only MoonSharpUserData type),
            // the data and the features. This must happen before AcarsHelpers is assigned as a
            // global.
            MoonSharp.Interpreter.UserData.RegisterType<AcarsHelpers>();
            MoonSharp.Interpreter.UserData.RegisterType<SimClient.AcarsDataRequest>();
            MoonSharp.Interpreter.UserData.RegisterType<SimClient.Features.AircraftFeatures>();

            _script.Globals["Acars"] = acarsHelpers;
            _script.DoFile(filePath);

            try
            {
                // A missing ScriptInfo table makes this throw; the error is logged with the path
                // and rethrown, so the rule is not constructed. Numbers are truncated by the int
                // casts, so a Points of 2.9 becomes 2.
                var globals = _script.Globals.Get("ScriptInfo").Table;
                var ruleParams = new Models.Rule
                {
                    RemoteId = globals.Get("Name").String,
                    Points = (int)globals.Get("Points").Number,
                    Repeatable = globals.Get("Repeatable").CastToBool(),
                    DelayTime = (int)globals.Get("DelayTime").Number,
                    Cooldown = (int) globals.Get("Cooldown").Number
                };

                Id = ruleParams.RemoteId;
                RuleParams = ruleParams;
            }
            catch (Exception e)
            {
                Log.Error("Error in script " + filePath + ": " + e.Message);
                throw;
            }
            Log.Info($"Loaded rule script: {filePath}, name={Name}");
        }

        [MoonSharp.Interpreter.MoonSharpHidden]
        protected override bool IsViolated()
        {
            try
            {
                // Globals are reassigned on every call so Evaluate sees the current objects.
                _script.Globals["Data"] = AcarsData;
                _script.Globals["Features"] = Features;
                _script.Globals["State"] = State;

                Violated = _script.Call(_script.Globals["Evaluate"]).Boolean;
                if (Violated)
                {
                    Log.Info($"Rule \"{Name}\" violated!");
                }
            }
            catch (Exception e)
            {
                // A script error is only logged; the method then returns Violated unchanged from
                // the previous evaluation.
                Log.Error(e.Message);
            }

            return Violated;
        }
    }
}
