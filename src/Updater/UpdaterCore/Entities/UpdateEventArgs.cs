/*
 * Event data carrying an update, whether one is needed, any exception, and run-mode flags.
 */
using System;

namespace Dratavo.UpdaterCore
{
	public class UpdateEventArgs : EventArgs
	{
		public AppUpdate Update { get; set; }
		public bool NeedsUpdate { get; set; }
		public Exception Error { get; set; }
		public bool UpdateSynchronously { get; set; }
		public bool StartTrayed { get; set; }
	}
}
