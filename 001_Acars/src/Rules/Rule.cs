using System;
using Acars.SimClient;
using Acars.SimClient.Features;
using AcarsLib.Enums;
using NLog;

namespace Acars.Rules
{
    /// <summary>
    /// An airline rule checked against each data sample. Evaluate counts a violation only once the
    /// rule has been broken for its delay, and again only if it is repeatable and its cooldown has
    /// passed.
    /// </summary>
    public abstract class Rule
    {
        protected static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private DateTime? _brokenSince;
        private DateTime? _lastViolation;

        public abstract string Id { get; }
        public string Name => Id;
        public Models.Rule RuleParams { get; set; }
        public AcarsDataRequest AcarsData { get; protected set; }
        public AircraftFeatures Features { get; protected set; }
        public PirepState State { get; protected set; }
        public bool Violated { get; protected set; }

        protected abstract bool IsViolated();

        public bool Evaluate(AcarsDataRequest acarsData, AircraftFeatures features, PirepState state)
        {
            AcarsData = acarsData;
            Features = features;
            State = state;
            if (!IsViolated())
            {
                _brokenSince = null;
                return false;
            }

            var now = DateTime.UtcNow;
            _brokenSince ??= now;
            if ((now - _brokenSince.Value).TotalSeconds < RuleParams.DelayTime)
            {
                return false;
            }

            if (_lastViolation != null &&
                (!RuleParams.Repeatable || (now - _lastViolation.Value).TotalSeconds < RuleParams.Cooldown))
            {
                return false;
            }

            _lastViolation = now;
            return true;
        }
    }
}
