using System;

namespace Dratavo.UpdaterCore
{
	/// <summary>
	/// Plain data holder with no defaults or checks. Error, Version and Update stay null unless a
	/// caller sets them.
	/// </summary>
	public class UpdateCheckResult
	{
        /// <summary>
        /// Gets or sets the error.
        /// </summary>
        /// <value>The error.</value>
		public Exception Error { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>The status.</value>
		public UpdateCheckStatus Status { get; set; }
        /// <summary>
        /// The version currently on your machine
        /// </summary>
		public AppVersion Version { get; set; }
        /// <summary>
        /// Gets or sets the update.
        /// </summary>
        /// <value>The update.</value>
		public AppUpdate Update { get; set; }
	}
}
