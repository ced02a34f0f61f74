-- The beacon must be on while any engine runs.
ScriptInfo = { Name = "LIGHTS_BEACON", Points = 1, Repeatable = false, DelayTime = 0, Cooldown = 0 }
function Evaluate()
    return Data.AnyEnginesRunning and not Data.BeaconLights
end
