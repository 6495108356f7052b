using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WComp.Beans;
using WComp.UPnPDevice;
using Xunit;

namespace WComp.UPnPDevice.Tests
{
	/// <summary>
	/// The bean's jobs, used as its host uses it. One class, so that DRANELIA_URI points at loopback
	/// before the first bean is built.
	/// </summary>
	public class DraneLiaTests
	{
		static DraneLiaTests()
		{
			Environment.SetEnvironmentVariable("DRANELIA_URI", "http://127.0.0.1:" + FreePort() + "/");
		}

		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		[Fact]
		public void ConnectingWhereNothingListensReportsFailure()
		{
			var bean = new DraneLia();
			var failed = new CountdownEvent(2);
			bean._DeviceFailed += () => failed.Signal();
			bean.Uri = "http://127.0.0.1:" + FreePort() + "/";
			// one from the disconnect that comes first, one from the refused connection
			Assert.True(failed.Wait(10000));
			Assert.False(((IProxyBean)bean).IsConnected);
		}

		[Fact]
		public void EmptyUriReportsFailureAndTriesNoConnection()
		{
			var bean = new DraneLia();
			var failed = 0;
			bean._DeviceFailed += () => failed++;
			// a connection attempt would build a System.Uri from "" and throw
			bean.Uri = "";
			Assert.Equal(1, failed);
			Assert.False(((IProxyBean)bean).IsConnected);
		}

		[Fact]
		public void DeviceThatNeverAnswersIsNotReportedAfterTheTimeout()
		{
			var silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			var bean = new DraneLia();
			bean.Uri = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/";
			var failed = 0;
			bean._DeviceFailed += () => failed++;
			Thread.Sleep(12000);
			Assert.Equal(0, failed);
			silent.Stop();
		}
	}
}
