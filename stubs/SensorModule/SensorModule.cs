// A plain stand-in for the UPnP sensor module that DraneLia proxies, not the module itself: a UPnP device
// on 127.0.0.1 only, whose readings are the texts given on its command line, so that the bean can run end
// to end over loopback. Usage: SensorModule PORT [NAME=TEXT ...], e.g. resultDistanceValue=PROBE|12.5
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SensorModule
{
	/// <summary>
	/// Serves the device description, the SCPDs, the SOAP actions and GENA subscriptions, and sends each
	/// reading to the subscribers of its result variable when its get action is called
	/// </summary>
	public class SensorModuleServer
	{
		public static readonly string[] Actions = { "getDistanceValue", "getHumidityValue", "getMoistureValue", "getMotionValue", "getSensorValue" };
		public static readonly string[] Results = { "resultBarometerAltitude", "resultBarometerPressure", "resultBarometerTemperature", "resultDistanceValue", "resultHumidityValue", "resultLightValue", "resultMoistureValue", "resultMotionValue" };

		private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
		private readonly HttpListener _listener = new HttpListener();
		private readonly Dictionary<string, string> _readings = new Dictionary<string, string>();
		// SID to the result variable and the callback URL
		private readonly Dictionary<string, string[]> _subscriptions = new Dictionary<string, string[]>();

		public readonly string Url;
		public readonly string Udn = Guid.NewGuid().ToString();

		/// <summary>
		/// Starts serving on 127.0.0.1:port with the readings given as NAME=TEXT
		/// </summary>
		public SensorModuleServer(int port, IEnumerable<string> readings)
		{
			foreach (var reading in readings)
			{
				var parts = reading.Split('=', 2);
				_readings[parts[0]] = parts[1];
			}
			Url = "http://127.0.0.1:" + port + "/";
			_listener.Prefixes.Add(Url);
			_listener.Start();
			Task.Run(Serve);
		}

		public static void Main(string[] args)
		{
			var module = new SensorModuleServer(int.Parse(args[0]), args.Skip(1));
			Console.WriteLine("Description: " + module.Url);
			Console.WriteLine("UDN: " + module.Udn);
			Thread.Sleep(Timeout.Infinite);
		}

		private async Task Serve()
		{
			while (true)
			{
				var context = await _listener.GetContextAsync();
				var request = context.Request;
				var response = context.Response;
				var name = request.Url.AbsolutePath.Trim('/');
				var isAction = Actions.Contains(name);
				IEnumerable<string> sent = null;
				if (request.HttpMethod == "GET" && name == "")
					Write(response, Description());
				else if (! isAction && ! Results.Contains(name))
					response.StatusCode = 404;
				else if (request.HttpMethod == "GET")
					Write(response, Scpd(name, isAction));
				else if (request.HttpMethod == "POST" && isAction)
				{
					Write(response, "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:" + name + "Response xmlns:u=\"urn:schemas-upnp-org:service:" + name + ":1\"/></s:Body></s:Envelope>");
					// getXValue sends resultXValue; getSensorValue sends the readings that have no action of their own
					sent = Results.Where(result => name == "get" + result.Substring(6) || name == "getSensorValue" && ! Actions.Contains("get" + result.Substring(6)));
				}
				else if (request.HttpMethod == "SUBSCRIBE" && ! isAction)
					Subscribe(request, response, name);
				else
					response.StatusCode = 405;
				response.Close();
				if (sent != null) await Notify(sent);
			}
		}

		/// <summary>
		/// Takes a new subscription (CALLBACK) or renews one (SID), granting the time asked for
		/// </summary>
		private void Subscribe(HttpListenerRequest request, HttpListenerResponse response, string name)
		{
			var sid = request.Headers["SID"];
			var callback = request.Headers["CALLBACK"];
			if (sid == null && callback != null)
			{
				sid = "uuid:" + Guid.NewGuid();
				_subscriptions[sid] = new[] { name, callback.Trim('<', '>') };
			}
			else if (sid == null || ! _subscriptions.ContainsKey(sid))
			{
				response.StatusCode = 412;
				return;
			}
			response.AddHeader("SID", sid);
			response.AddHeader("TIMEOUT", request.Headers["TIMEOUT"] ?? "Second-1800");
		}

		/// <summary>
		/// Sends each given reading of these variables to their subscribers; a NOTIFY that fails is dropped
		/// </summary>
		private async Task Notify(IEnumerable<string> variables)
		{
			XNamespace e = "urn:schemas-upnp-org:event-1-0";
			foreach (var subscription in _subscriptions)
			{
				string text;
				if (! variables.Contains(subscription.Value[0]) || ! _readings.TryGetValue(subscription.Value[0], out text)) continue;
				var body = new XElement(e + "propertyset", new XAttribute(XNamespace.Xmlns + "e", e), new XElement(e + "property", new XElement(subscription.Value[0], text)));
				var request = new HttpRequestMessage(new HttpMethod("NOTIFY"), subscription.Value[1]) { Content = new StringContent(body.ToString(), Encoding.UTF8, "text/xml") };
				request.Headers.TryAddWithoutValidation("NT", "upnp:event");
				request.Headers.TryAddWithoutValidation("NTS", "upnp:propchange");
				request.Headers.TryAddWithoutValidation("SID", subscription.Key);
				try
				{
					(await Http.SendAsync(request)).Dispose();
				}
				catch (Exception)
				{
				}
			}
		}

		private string Description()
		{
			var services = string.Concat(Actions.Concat(Results).Select(name => "<service><serviceType>urn:schemas-upnp-org:service:" + name
				+ ":1</serviceType><serviceId>urn:upnp-org:serviceId:" + name + "</serviceId><SCPDURL>/" + name + "</SCPDURL><controlURL>/" + name
				+ "</controlURL><eventSubURL>/" + name + "</eventSubURL></service>"));
			return "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>"
				+ "<device><deviceType>urn:schemas-upnp-org:device:SensorModule:1</deviceType><friendlyName>Calnolia-Functional-Module-1</friendlyName>"
				+ "<UDN>uuid:" + Udn + "</UDN><serviceList>" + services + "</serviceList></device></root>";
		}

		private static string Scpd(string name, bool isAction)
		{
			return "<?xml version=\"1.0\"?><scpd xmlns=\"urn:schemas-upnp-org:service-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>"
				+ (isAction
					? "<actionList><action><name>" + name + "</name></action></actionList><serviceStateTable/>"
					: "<actionList/><serviceStateTable><stateVariable sendEvents=\"yes\"><name>" + name + "</name><dataType>string</dataType></stateVariable></serviceStateTable>")
				+ "</scpd>";
		}

		private static void Write(HttpListenerResponse response, string xml)
		{
			var bytes = Encoding.UTF8.GetBytes(xml);
			response.ContentType = "text/xml; charset=\"utf-8\"";
			response.OutputStream.Write(bytes, 0, bytes.Length);
		}
	}
}
