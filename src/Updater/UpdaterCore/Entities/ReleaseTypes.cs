using System;

namespace Dratavo.UpdaterCore
{
	/// <summary>
	/// The release channels, from the most to the least stable. Their names are the folders of the update server.
	/// </summary>
	[Serializable]
	public enum ReleaseTypes
	{
		Release,
		Beta,
		PTR
	}
}
