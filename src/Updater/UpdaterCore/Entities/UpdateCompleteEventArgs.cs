/*
 * Event data reporting the update handled, any exception and completion.
 */
using System;

namespace Dratavo.UpdaterCore
{
	public class UpdateCompleteEventArgs : EventArgs
	{
		public AppUpdate Update { get; set; }
		public Exception Error { get; set; }
		public bool IsComplete { get; set; }
	}
}
