namespace SeldaLix
{
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading.Tasks;

	/// <summary>
	/// A browser connection that waits in CentralProxyMainService.pendingRequests until its DP connects back for it.
	/// </summary>
	public class BrowserRequest
	{
		private readonly TcpClient browser;
		private readonly byte[] receivedSoFar;

		public BrowserRequest(TcpClient browser, byte[] receivedSoFar)
		{
			this.browser = browser;
			this.receivedSoFar = receivedSoFar;
		}

		/// <summary>
		/// Sends the DP what the browser sent so far, then relays bytes both ways until one side closes, and closes both.
		/// </summary>
		public void PendingAction(Stream dpStream, IPEndPoint dpEndPoint)
		{
			Stream browserStream = browser.GetStream();
			dpStream.Write(receivedSoFar, 0, receivedSoFar.Length);
			Task.WhenAny(browserStream.CopyToAsync(dpStream), dpStream.CopyToAsync(browserStream)).ContinueWith(t =>
			{
				browser.Close();
				dpStream.Close();
			});
		}
	}
}
