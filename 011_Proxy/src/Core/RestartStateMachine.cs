/*
 * Tracks whether the listeners have been started more than once, and reports such a restart to
 * exactly one later check. All reads and writes happen under one lock, so calls from different
 * threads see a consistent state.
 */
using System.ComponentModel;
using Garvovex.Sense.Common.Ioc;
using Garvovex.Sense.Common.Ioc.Attributes;

namespace Proxy.Core
{
    [IoCSingleton]
    public class RestartStateMachine : IRestartStateMachine
    {
        private readonly object _stateLock = new object();
        private RestartState _restartState;

        public bool CheckIfRecentlyRestarted()
        {
            lock (_stateLock)
            {
                // The check consumes the restart. After SetStarted, SetStarted, the state is
                // Restarted. The first check returns true and moves to RestartChecked, and later
                // checks return false until the next SetStarted.
                switch (_restartState)
                {
                    case RestartState.NotStarted:
                    case RestartState.Started:
                    case RestartState.RestartChecked:
                        return false;

                    case RestartState.Restarted:
                        _restartState = RestartState.RestartChecked;
                        return true;

                    default:
                        // Reached only when the field holds a value that is not one of the four
                        // named states.
                        throw new InvalidEnumArgumentException("Illegal state when checking if Proxy was recently restarted");
                }
            }
        }

        public void SetStarted()
        {
            lock (_stateLock)
            {
                switch (_restartState)
                {
                    case RestartState.NotStarted:
                        _restartState = RestartState.Started;
                        break;

                    case RestartState.Started:
                    case RestartState.Restarted:
                    case RestartState.RestartChecked:
                        // Every start after the first counts as a restart, including a start made
                        // while an earlier restart is still unchecked.
                        _restartState = RestartState.Restarted;
                        break;
                    
                    default:
                        throw new InvalidEnumArgumentException("Illegal state when signalling start of listeners");
                }
            }
        }
    }
}
