/*
 * Declares a PIREP state machine: initialise with start features and state, check states, fire
 * triggers.
 */
using Acars.Services.Interface;
using Acars.SimClient;
using AcarsLib.Enums;
using NLog;
using Stateless;

namespace Acars.StateMachine;

public interface IStateMachine
{
    void Initialize(AcarsStartRequest features, PirepState defaultState, bool resumingFlight);

    bool IsInState(PirepState state);

    void Fire(Triggers trigger);
}
