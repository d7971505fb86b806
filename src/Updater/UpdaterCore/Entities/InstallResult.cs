using System;

namespace Dratavo.UpdaterCore
{
	/// <summary>
	/// Represents status of the update installation
	/// </summary>
	public class InstallResult
	{
		/// <summary>
		/// Failure shortcut: marks the result as Error and keeps the exception.
		/// </summary>
		public InstallResult(Exception ex)
		{
			this.Status = InstallStatus.Error;
			this.Error = ex;
		}

		public InstallResult()
		{
		}

		/// <summary>
		/// Will be null if Status is not Error
		/// </summary>
		public Exception Error { get; set; }

		public InstallStatus Status { get; set; }
	}
}
