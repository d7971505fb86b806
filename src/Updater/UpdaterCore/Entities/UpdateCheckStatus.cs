/*
 * Result of checking for updates: failure, none found, or one available.
 */
namespace Dratavo.UpdaterCore
{
	public enum UpdateCheckStatus
	{
		Error,
		NoUpdate,
		UpdateAvailable
	}
}
