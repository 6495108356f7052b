using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SensorModule;
using WComp.Beans;
using WComp.UPnPDevice;
using Xunit;

namespace WComp.UPnPDevice.Tests
{
	/// <summary>
	/// The bean's jobs, used as its host uses it, against one device stand-in. One class, so that
	/// DRANELIA_URI points at the stand-in before the first bean is built.
	/// </summary>
	public class DraneLiaTests
	{
		/// <summary>
		/// Static field initializers run before the static constructor body, so Module.Url is set
		/// when the environment variable is written. The expected values are the text after the
		/// first bar: "PROBE|40|%" yields "40|%", and "1", which has no bar, yields "1".
		/// </summary>
		private static readonly SensorModuleServer Module = new SensorModuleServer(FreePort(), new[]
		{
			"resultBarometerAltitude=PROBE|120", "resultBarometerPressure=PROBE|1013", "resultBarometerTemperature=PROBE|21.5",
			"resultDistanceValue=PROBE|12.5", "resultHumidityValue=PROBE|40|%", "resultLightValue=PROBE|300",
			"resultMoistureValue=PROBE|7", "resultMotionValue=1",
		});

		static DraneLiaTests()
		{
			Environment.SetEnvironmentVariable("DRANELIA_URI", Module.Url);
		}

		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// SpinUntil polls for up to 10000 ms, and the assertion fails the test if the bean never
		/// connects in that time.
		/// </summary>
		private static DraneLia Connected()
		{
			var bean = new DraneLia();
			Assert.True(SpinWait.SpinUntil(() => ((IProxyBean)bean).IsConnected, 10000));
			return bean;
		}

		/// <summary>
		/// Attaches a handler through attach, then calls get until it gets a reading: subscriptions
		/// complete only after _DeviceOK
		/// </summary>
		private static string Reading(Action get, Action<Action<string>> attach)
		{
			// At most 50 tries of 200 ms each, about 10 s in all. If nothing arrives, null is
			// returned and the caller's Assert.Equal fails. The handler stays attached after it
			// returns.
			string value = null;
			var got = new ManualResetEventSlim();
			attach(text => { value = text; got.Set(); });
			for (var i = 0; i < 50 && ! got.IsSet; i++)
			{
				get();
				got.Wait(200);
			}
			return value;
		}

		[Fact]
		public void ConnectingFromTheConstructorAndFromUriReportsTheDevice()
		{
			var bean = Connected();
			var ok = new ManualResetEventSlim();
			bean._DeviceOK += () => ok.Set();
			bean.Uri = Module.Url;
			Assert.True(ok.Wait(10000));
			Assert.True(((IProxyBean)bean).IsConnected);
		}

		[Fact]
		public void GetUDNFiresTheDeviceUDN()
		{
			// The assertion follows _GetUDN with no wait, so _UDN must be raised before _GetUDN
			// returns. Module.Udn has no "uuid:" prefix, just as UniqueDeviceName drops it.
			var bean = Connected();
			string udn = null;
			bean._UDN += value => udn = value;
			bean._GetUDN();
			Assert.Equal(Module.Udn, udn);
		}

		[Fact]
		public void EachGetRaisesItsReadingsAfterTheFirstBar()
		{
			var bean = Connected();
			Assert.Equal("12.5", Reading(bean.getDistanceValue, handler => bean.resultDistanceValue_Event += value => handler(value)));
			Assert.Equal("40|%", Reading(bean.getHumidityValue, handler => bean.resultHumidityValue_Event += value => handler(value)));
			Assert.Equal("7", Reading(bean.getMoistureValue, handler => bean.resultMoistureValue_Event += value => handler(value)));
			Assert.Equal("1", Reading(bean.getMotionValue, handler => bean.resultMotionValue_Event += value => handler(value)));
			// getSensorValue drives the four readings that have no get action of their own: the
			// barometer's altitude, pressure and temperature, and light.
			Assert.Equal("120", Reading(bean.getSensorValue, handler => bean.resultBarometerAltitude_Event += value => handler(value)));
			Assert.Equal("1013", Reading(bean.getSensorValue, handler => bean.resultBarometerPressure_Event += value => handler(value)));
			Assert.Equal("21.5", Reading(bean.getSensorValue, handler => bean.resultBarometerTemperature_Event += value => handler(value)));
			Assert.Equal("300", Reading(bean.getSensorValue, handler => bean.resultLightValue_Event += value => handler(value)));
		}

		[Fact]
		public void AfterUriIsEmptiedNoReadingReachesAHandler()
		{
			var gone = Connected();
			var stays = Connected();
			Assert.Equal("12.5", Reading(gone.getDistanceValue, handler => gone.resultDistanceValue_Event += value => handler(value)));
			Assert.Equal("12.5", Reading(stays.getDistanceValue, handler => stays.resultDistanceValue_Event += value => handler(value)));
			gone.Uri = "";
			var late = 0;
			gone.resultDistanceValue_Event += value => late++;
			// the stand-in sends this reading to both subscriptions; only the one still connected takes it
			Assert.Equal("12.5", Reading(stays.getDistanceValue, handler => stays.resultDistanceValue_Event += value => handler(value)));
			// Gives a NOTIFY to the emptied bean's old callback time to arrive before late is
			// checked.
			Thread.Sleep(500);
			Assert.Equal(0, late);
		}

		[Fact]
		public void ConnectingWhereNothingListensReportsFailure()
		{
			var bean = new DraneLia();
			// Wait succeeds only once Signal has been called twice within 10 s.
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
			// Nothing waits between the setter and this check, so the failure is raised within the
			// Uri setter itself.
			Assert.Equal(1, failed);
			Assert.False(((IProxyBean)bean).IsConnected);
		}

		[Fact]
		public void DeviceThatNeverAnswersIsNotReportedAfterTheTimeout()
		{
			// The listener never accepts, so connections are queued but no HTTP answer ever comes.
			// The description fetch then runs into its 10 s timeout.
			var silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			var bean = new DraneLia();
			bean.Uri = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/";
			var failed = 0;
			// Attached after Uri is set, so a failure raised within the setter is not counted. The
			// 12 s sleep outlasts the fetch timeout.
			bean._DeviceFailed += () => failed++;
			Thread.Sleep(12000);
			Assert.Equal(0, failed);
			silent.Stop();
		}
	}
}
