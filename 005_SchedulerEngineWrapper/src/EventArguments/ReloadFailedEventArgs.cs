/*
 * Event data for a failed reload, carrying a code and a message.
 */
using System;

namespace Scheduler.EngineWrapper.EventArguments
{
        public class ReloadFailedEventArgs : EventArgs
        {
            public string Message { get; private set; }
            public string Code { get; private set; }

            /// <summary>
            /// The code comes before the message here, the reverse of the property order, so
            /// callers must pass code first.
            /// </summary>
            public ReloadFailedEventArgs(string code, string message)
            {
                Message = message;
                Code = code;
            }
        }
}
