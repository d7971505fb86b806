/*
 * Outcome of an update install; Error is the zero default value.
 */
namespace Dratavo.UpdaterCore
{
	public enum InstallStatus
	{
		Error,
		Successful
	}
}
