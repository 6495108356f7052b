// A small working replacement for the OpenSource.UPnP control-point library, which no package registry
// serves. It holds only the members DraneLia calls and does the UPnP work itself over HTTP, with what
// .NET has: it fetches the device and service descriptions, sends SOAP actions, and takes GENA event
// subscriptions and the NOTIFY messages that follow them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace OpenSource.UPnP
{
	/// <summary>
	/// Builds the device found at a description Uri and reports it, or the failure, once
	/// </summary>
	public class UPnPDeviceFactory
	{
		public delegate void UPnPDeviceHandler(UPnPDeviceFactory sender, UPnPDevice device, Uri uri);
		public delegate void UPnPDeviceFailedHandler(UPnPDeviceFactory sender, Uri uri, Exception e);

		internal static readonly HttpClient Http = new HttpClient();
		internal readonly CancellationTokenSource Stopped = new CancellationTokenSource();
		internal string CallbackUrl;
		private HttpListener _listener;

		/// <summary>
		/// Starts fetching the description documents in the background and returns at once
		/// </summary>
		/// <param name="lifetime">The device's lifetime in seconds, not acted on here</param>
		public UPnPDeviceFactory(Uri uri, int lifetime, UPnPDeviceHandler found, UPnPDeviceFailedHandler failed)
		{
			Task.Run(async () =>
			{
				UPnPDevice device;
				using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(Stopped.Token))
				{
					timeout.CancelAfter(TimeSpan.FromSeconds(10));
					try
					{
						device = await UPnPDevice.Fetch(this, uri, timeout.Token);
						Listen(device, uri);
					}
					catch (Exception e)
					{
						if (e is OperationCanceledException) e = new Exception("Timeout occured trying to fetch description documents");
						Call(() => failed(this, uri, e));
						return;
					}
				}
				Call(() => found(this, device, uri));
			});
		}

		/// <summary>
		/// Stops all that this factory started: once it returns, none of its handlers is called
		/// </summary>
		public void Shutdown()
		{
			lock (Stopped)
			{
				Stopped.Cancel();
				if (_listener != null) _listener.Close();
			}
		}

		/// <summary>
		/// Runs a handler unless Shutdown was called; Shutdown waits for one that is running
		/// </summary>
		internal void Call(Action handler)
		{
			lock (Stopped)
			{
				if (! Stopped.IsCancellationRequested) handler();
			}
		}

		/// <summary>
		/// Opens the listener for the device's NOTIFY messages, on the local address that reaches it.
		/// A message's path is the index of its service in the device.
		/// </summary>
		private void Listen(UPnPDevice device, Uri uri)
		{
			IPAddress local;
			using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				socket.Connect(uri.Host, uri.Port);
				local = ((IPEndPoint)socket.LocalEndPoint).Address;
			}
			var free = new TcpListener(local, 0);
			free.Start();
			CallbackUrl = "http://" + local + ":" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
			free.Stop();
			var listener = new HttpListener();
			lock (Stopped)
			{
				Stopped.Token.ThrowIfCancellationRequested();
				listener.Prefixes.Add(CallbackUrl);
				listener.Start();
				_listener = listener;
			}
			Task.Run(async () =>
			{
				while (true)
				{
					HttpListenerContext context;
					try
					{
						context = await listener.GetContextAsync();
					}
					catch (Exception)
					{
						return;		// closed by Shutdown
					}
					UPnPService service = null;
					XElement properties = null;
					try
					{
						service = device.Services[int.Parse(context.Request.Url.AbsolutePath.Trim('/'))];
						properties = XElement.Load(context.Request.InputStream);
					}
					catch (Exception)
					{
						context.Response.StatusCode = 412;
					}
					context.Response.Close();
					if (properties == null) continue;
					foreach (var value in properties.Elements().Elements())
					{
						var variable = service.GetStateVariableObject(value.Name.LocalName);
						if (variable != null) Call(() => variable.Set(value.Value));
					}
				}
			});
		}
	}

	/// <summary>
	/// A device read from its description document
	/// </summary>
	public class UPnPDevice
	{
		internal readonly List<UPnPService> Services = new List<UPnPService>();

		/// <summary>
		/// The device's UDN without its "uuid:" prefix
		/// </summary>
		public string UniqueDeviceName { get; private set; }

		/// <summary>
		/// Returns the service with exactly this serviceId, or null
		/// </summary>
		public UPnPService GetService(string serviceId)
		{
			return Services.Find(service => service.ServiceId == serviceId);
		}

		/// <summary>
		/// Reads the device description at uri, then each service's SCPD
		/// </summary>
		internal static async Task<UPnPDevice> Fetch(UPnPDeviceFactory factory, Uri uri, CancellationToken token)
		{
			XNamespace ns = "urn:schemas-upnp-org:device-1-0";
			var description = XElement.Parse(await UPnPDeviceFactory.Http.GetStringAsync(uri, token)).Element(ns + "device");
			var udn = (string)description.Element(ns + "UDN");
			var device = new UPnPDevice { UniqueDeviceName = udn.StartsWith("uuid:") ? udn.Substring(5) : udn };
			foreach (var service in description.Element(ns + "serviceList").Elements(ns + "service"))
			{
				device.Services.Add(await UPnPService.Fetch(factory, service, device.Services.Count, uri, token));
			}
			return device;
		}
	}

	/// <summary>
	/// A service of a device: its actions are called and its evented state variables subscribed to
	/// </summary>
	public class UPnPService
	{
		public delegate void UPnPEventSubscribeHandler(UPnPService sender, bool OK);

		internal string ServiceId;
		private string _serviceType;
		private Uri _controlUrl;
		private Uri _eventUrl;
		private int _index;
		private UPnPDeviceFactory _factory;
		private readonly Dictionary<string, UPnPStateVariable> _variables = new Dictionary<string, UPnPStateVariable>();

		/// <summary>
		/// Reads a service element of the device description and the service's SCPD; URLs resolve against uri
		/// </summary>
		internal static async Task<UPnPService> Fetch(UPnPDeviceFactory factory, XElement description, int index, Uri uri, CancellationToken token)
		{
			XNamespace ns = description.Name.Namespace;
			XNamespace scpd = "urn:schemas-upnp-org:service-1-0";
			var service = new UPnPService
			{
				ServiceId = (string)description.Element(ns + "serviceId"),
				_serviceType = (string)description.Element(ns + "serviceType"),
				_controlUrl = new Uri(uri, (string)description.Element(ns + "controlURL")),
				_eventUrl = new Uri(uri, (string)description.Element(ns + "eventSubURL")),
				_index = index,
				_factory = factory,
			};
			var document = XElement.Parse(await UPnPDeviceFactory.Http.GetStringAsync(new Uri(uri, (string)description.Element(ns + "SCPDURL")), token));
			foreach (var name in document.Descendants(scpd + "stateVariable").Elements(scpd + "name"))
			{
				service._variables[name.Value] = new UPnPStateVariable();
			}
			return service;
		}

		/// <summary>
		/// Sends the SOAP call of an action in the background and returns at once; the answer is not read
		/// </summary>
		/// <param name="args">The action's arguments; DraneLia's actions take none</param>
		public void InvokeAsync(string actionName, UPnPArgument[] args)
		{
			XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
			XNamespace type = _serviceType;
			var envelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap),
				new XAttribute(soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
				new XElement(soap + "Body", new XElement(type + actionName, new XAttribute(XNamespace.Xmlns + "u", type))));
			var request = new HttpRequestMessage(HttpMethod.Post, _controlUrl) { Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml") };
			request.Headers.TryAddWithoutValidation("SOAPACTION", "\"" + _serviceType + "#" + actionName + "\"");
			Task.Run(async () =>
			{
				try
				{
					(await UPnPDeviceFactory.Http.SendAsync(request)).Dispose();
				}
				catch (HttpRequestException)
				{
				}
			});
		}

		/// <summary>
		/// Subscribes to the service's events in the background, calls handler once with whether the
		/// device accepted, then renews with the SID before the granted time runs out
		/// </summary>
		public void Subscribe(int seconds, UPnPEventSubscribeHandler handler)
		{
			Task.Run(async () =>
			{
				string sid = null;
				while (true)
				{
					var request = new HttpRequestMessage(new HttpMethod("SUBSCRIBE"), _eventUrl);
					if (sid == null)
					{
						request.Headers.TryAddWithoutValidation("CALLBACK", "<" + _factory.CallbackUrl + _index + ">");
						request.Headers.TryAddWithoutValidation("NT", "upnp:event");
					}
					else
					{
						request.Headers.TryAddWithoutValidation("SID", sid);
					}
					request.Headers.TryAddWithoutValidation("TIMEOUT", "Second-" + seconds);
					var granted = 0;
					try
					{
						using (var response = await UPnPDeviceFactory.Http.SendAsync(request, _factory.Stopped.Token))
						{
							response.EnsureSuccessStatusCode();
							sid = response.Headers.GetValues("SID").First();
							int.TryParse(response.Headers.GetValues("TIMEOUT").First().Substring(7), out granted);
						}
					}
					catch (Exception)
					{
						// not accepted, or no time granted: nothing to renew
					}
					if (handler != null)
					{
						_factory.Call(() => handler(this, sid != null));
						handler = null;
					}
					if (granted <= 0) return;
					await Task.Delay(granted * 500, _factory.Stopped.Token);
				}
			});
		}

		/// <summary>
		/// Returns the state variable of that name from the SCPD, or null
		/// </summary>
		public UPnPStateVariable GetStateVariableObject(string name)
		{
			UPnPStateVariable variable;
			_variables.TryGetValue(name, out variable);
			return variable;
		}
	}

	/// <summary>
	/// A state variable of a service; OnModified fires when an event sets it
	/// </summary>
	public class UPnPStateVariable
	{
		public delegate void ModifiedHandler(UPnPStateVariable sender, object NewValue);

		public event ModifiedHandler OnModified;

		internal object Value;

		internal void Set(object value)
		{
			Value = value;
			if (OnModified != null) OnModified(this, value);
		}
	}

	/// <summary>
	/// An argument of an action; DraneLia passes none, so it carries nothing here
	/// </summary>
	public class UPnPArgument
	{
	}
}
