/*
 * Event data for a connect event, holding a result string and a success string as public fields
 * that the constructor sets and any holder can change.
 */
using System;

namespace Scheduler.EngineWrapper.EventArguments
{
	public class ConnectEventArgs : EventArgs
	{
		public string Result;
		public string Success;

		public ConnectEventArgs(string result, string success)
		{
			this.Result = result;
			this.Success = success;
		}
	}
}
