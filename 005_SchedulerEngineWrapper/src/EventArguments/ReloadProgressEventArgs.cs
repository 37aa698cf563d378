/*
 * Reload progress event data: a message and an IsPermanent flag, held in public fields that any
 * holder can overwrite.
 */
using System;

namespace Scheduler.EngineWrapper.EventArguments
{
	public class ReloadProgressEventArgs : EventArgs
	{
		#region Properties

		public string Message;

		public bool IsPermanent;

		#endregion Properties

		#region Constructors

		public ReloadProgressEventArgs(string message, bool isPermanent)
		{
			this.Message = message;
			this.IsPermanent = isPermanent;
		}

		#endregion Constructors
	}
}
