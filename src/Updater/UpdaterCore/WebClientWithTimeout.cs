using System;
using System.Net;

namespace Dratavo.UpdaterCore
{
	/// <summary>
	/// A WebClient whose requests time out after the given number of seconds.
	/// </summary>
	public class WebClientWithTimeout : WebClient
	{
		private readonly int _timeoutSeconds;

		public WebClientWithTimeout(int timeoutSeconds)
		{
			_timeoutSeconds = timeoutSeconds;
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			WebRequest request = base.GetWebRequest(address);
			request.Timeout = _timeoutSeconds * 1000;
			return request;
		}
	}
}
