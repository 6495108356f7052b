using System;
using System.Runtime.CompilerServices;
using OpenSource.UPnP;
using WComp.Beans;

namespace WComp.UPnPDevice
{
	/// <summary>
	/// Implements the Proxy UPnP client for device Calnolia-Functional-Module-1
	/// </summary>
	[Bean("UPnP Device")]
	public class DraneLia: IProxyBean
	{
		/// <summary>
		/// Constructor. Tries to connect to the device at the default Uri.
		/// </summary>
		public DraneLia()
		{
			// Connecting starts from the constructor, so _DeviceFailed fires while the object is
			// still being built, before any handler can be attached. Discovery then goes on
			// without blocking the caller.
			_TryToConnect();
		}

		private bool _isConnected;
		private OpenSource.UPnP.UPnPDevice _device;
		private UPnPDeviceFactory _factory;

		private UPnPService _upnporgIdgetDistanceValue;
		private UPnPService _upnporgIdgetHumidityValue;
		private UPnPService _upnporgIdgetMoistureValue;
		private UPnPService _upnporgIdgetMotionValue;
		private UPnPService _upnporgIdgetSensorValue;
		private UPnPService _upnporgIdresultBarometerAltitude;
		private UPnPStateVariable _resultBarometerAltitude_Subscription;
		private UPnPService _upnporgIdresultBarometerPressure;
		private UPnPStateVariable _resultBarometerPressure_Subscription;
		private UPnPService _upnporgIdresultBarometerTemperature;
		private UPnPStateVariable _resultBarometerTemperature_Subscription;
		private UPnPService _upnporgIdresultDistanceValue;
		private UPnPStateVariable _resultDistanceValue_Subscription;
		private UPnPService _upnporgIdresultHumidityValue;
		private UPnPStateVariable _resultHumidityValue_Subscription;
		private UPnPService _upnporgIdresultLightValue;
		private UPnPStateVariable _resultLightValue_Subscription;
		private UPnPService _upnporgIdresultMoistureValue;
		private UPnPStateVariable _resultMoistureValue_Subscription;
		private UPnPService _upnporgIdresultMotionValue;
		private UPnPStateVariable _resultMotionValue_Subscription;

		/// <summary>
		/// Property returning true when device is currently connected
		/// </summary>
		public bool IsConnected
		{
			get
			{
				return _isConnected;
			}
		}

		/// <summary>
		/// This is the default address used by the constructor: the environment variable DRANELIA_URI when
		/// it is set, else the fixed address. Set Uri to reach any other device.
		/// </summary>
		private string _uri = Environment.GetEnvironmentVariable("DRANELIA_URI") ?? "http://192.168.1.128:55556/";

		/// <summary>
		/// Gets or sets the Uri used to connect to the device
		/// </summary>
		public string Uri
		{
			get 
			{
				return _uri;
			}
			set
			{
				// Disconnecting comes before the new value is stored, so results from the old
				// address stop and IsConnected is false even when the new Uri is empty.
				_Disconnect();
				_uri = value;
				// A null or empty Uri leaves the bean disconnected and does not try to connect,
				// which is how a user turns the connection off.
				if (! String.IsNullOrEmpty(_uri))
				{
					_TryToConnect();
				}
			}
		}

		// Service Event Handlers

		private VoidEventHandler _deviceOKHandlers;

		/// <summary>
		/// Fired when device connection is successfully established
		/// </summary>
		public event VoidEventHandler _DeviceOK
		{
			// Synchronized locks on the instance, so adding and removing handlers from several
			// threads cannot lose an update to the delegate field.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_deviceOKHandlers += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_deviceOKHandlers -= value;
			}
		}

		private VoidEventHandler _deviceFailedHandlers;

		/// <summary>
		/// Fired when device connection attempt fails
		/// </summary>
		public event VoidEventHandler _DeviceFailed
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_deviceFailedHandlers += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_deviceFailedHandlers -= value;
			}
		}
		private StringEventHandler _udnHandlers;
		/// <summary>
		/// Fired when device's UDN is requested
		/// </summary>
		public event StringEventHandler _UDN
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_udnHandlers += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_udnHandlers -= value;
			}
		}
		/// <summary>
		/// Fires the UDN event with the device's unique device name
		/// </summary>
		public virtual void _GetUDN()
		{
			// Only fires when connected and someone is listening. Otherwise the request is dropped
			// without notice.
			if (_udnHandlers != null && _device != null) _udnHandlers(_device.UniqueDeviceName);
		}

		/// <summary>
		/// Service _upnporgIdresultBarometerAltitude operation _resultBarometerAltitude event delegate.
		/// </summary>
		/// <param name="NewValue">The value of the variable that was modified.</param>
		public delegate void _upnporgIdresultBarometerAltitude_resultBarometerAltitude_Handler(string NewValue);

		/// <summary>Fired when event "urn:upnp-org:serviceId:resultBarometerAltitude" (Barometer Altitude result) has been received from the device</summary>
		public event _upnporgIdresultBarometerAltitude_resultBarometerAltitude_Handler resultBarometerAltitude_Event = null;
		/// <summary>
		/// Service _upnporgIdresultBarometerPressure operation _resultBarometerPressure event delegate.
		/// </summary>
		/// <param name="NewValue">The value of the variable that was modified.</param>
		public delegate void _upnporgIdresultBarometerPressure_resultBarometerPressure_Handler(string NewValue);

		/// <summary>Fired when event "urn:upnp-org:serviceId:resultBarometerPressure" (Pressure result) has been received from the device</summary>
		public event _upnporgIdresultBarometerPressure_resultBarometerPressure_Handler resultBarometerPressure_Event = null;
		/// <summary>
		/// Service _upnporgIdresultBarometerTemperature operation _resultBarometerTemperature event delegate.
		/// </summary>
		/// <param name="NewValue">The value of the variable that was modified.</param>
		public delegate void _upnporgIdresultBarometerTemperature_resultBarometerTemperature_Handler(string NewValue);

		/// <summary>Fired when event "urn:upnp-org:serviceId:resultBarometerTemperature" (Barometer Temperature result) has been received from the device</summary>
		public event _upnporgIdresultBarometerTemperature_resultBarometerTemperature_Handler resultBarometerTemperature_Event = null;
		/// <summary>
		/// Service _upnporgIdresultDistanceValue operation _resultDistanceValue event delegate.
		/// </summary>
		/// <param name="NewValue">The value of the variable that was modified.</param>
		public delegate void _upnporgIdresultDistanceValue_resultDistanceValue_Handler(string NewValue);

		/// <summary>Fired when event "urn:upnp-org:serviceId:resultDistanceValue" (Distance result) has been received from the device</summary>
		public event _upnporgIdresultDistanceValue_resultDistanceValue_Handler resultDistanceValue_Event = null;
		/// <summary>
		/// Service _upnporgIdresultHumidityValue operation _resultHumidityValue event delegate.
		/// </summary>
		/// <param name="NewValue">The value of the variable that was modified.</param>
		public delegate void _upnporgIdresultHumidityValue_resultHumidityValue_Handler(string NewValue);

		/// <summary>Fired when event "urn:upnp-org:serviceId:resultHumidityValue" (Humidity result) has been received from the device</summary>
		public event _upnporgIdresultHumidityValue_resultHumidityValue_Handler resultHumidityValue_Event = null;
		/// <summary>
		/// Service _upnporgIdresultLightValue operation _resultLightValue event delegate.
		/// </summary>
		/// <param name="NewValue">The value of the variable that was modified.</param>
		public delegate void _upnporgIdresultLightValue_resultLightValue_Handler(string NewValue);

		/// <summary>Fired when event "urn:upnp-org:serviceId:resultLightValue" (Light result) has been received from the device</summary>
		public event _upnporgIdresultLightValue_resultLightValue_Handler resultLightValue_Event = null;
		/// <summary>
		/// Service _upnporgIdresultMoistureValue operation _resultMoistureValue event delegate.
		/// </summary>
		/// <param name="NewValue">The value of the variable that was modified.</param>
		public delegate void _upnporgIdresultMoistureValue_resultMoistureValue_Handler(string NewValue);

		/// <summary>Fired when event "urn:upnp-org:serviceId:resultMoistureValue" (Soil moisture result) has been received from the device</summary>
		public event _upnporgIdresultMoistureValue_resultMoistureValue_Handler resultMoistureValue_Event = null;
		/// <summary>
		/// Service _upnporgIdresultMotionValue operation _resultMotionValue event delegate.
		/// </summary>
		/// <param name="NewValue">The value of the variable that was modified.</param>
		public delegate void _upnporgIdresultMotionValue_resultMotionValue_Handler(string NewValue);

		/// <summary>Fired when event "urn:upnp-org:serviceId:resultMotionValue" (Motion result) has been received from the device</summary>
		public event _upnporgIdresultMotionValue_resultMotionValue_Handler resultMotionValue_Event = null;

		/// <summary>
		/// Fired when device information has been obtained
		/// </summary>
		/// <param name="factory">Reference to UPnPDeviceFactory that initiated device discovery</param>
		/// <param name="device">Reference to UPnPDevice class</param>
		/// <param name="uri">Uri used in discovering the device</param>
		private void _FireDeviceOK(UPnPDeviceFactory factory, OpenSource.UPnP.UPnPDevice device, System.Uri uri) 
		{
			// _device and _isConnected are set before _DeviceOK fires, so handlers can already
			// call _GetUDN and see IsConnected as true. The service fields are still null at this
			// point, so a get...Value call made from inside a _DeviceOK handler does nothing.
			_device = device;
			_isConnected = true;
			if (_deviceOKHandlers != null)
				_deviceOKHandlers();

			// GetService returns null when the device does not offer that serviceId. The
			// get...Value methods tolerate a null service, but the result services below are used
			// without a check.
			_upnporgIdgetDistanceValue = _device.GetService("urn:upnp-org:serviceId:getDistanceValue");
			_upnporgIdgetHumidityValue = _device.GetService("urn:upnp-org:serviceId:getHumidityValue");
			_upnporgIdgetMoistureValue = _device.GetService("urn:upnp-org:serviceId:getMoistureValue");
			_upnporgIdgetMotionValue = _device.GetService("urn:upnp-org:serviceId:getMotionValue");
			_upnporgIdgetSensorValue = _device.GetService("urn:upnp-org:serviceId:getSensorValue");
			_upnporgIdresultBarometerAltitude = _device.GetService("urn:upnp-org:serviceId:resultBarometerAltitude");
			// Each result service is asked for a 60 second event subscription. Its state variable
			// is attached only in the callback, so no readings can be raised before that callback
			// runs.
			_upnporgIdresultBarometerAltitude.Subscribe(60,new UPnPService.UPnPEventSubscribeHandler(_upnporgIdresultBarometerAltitude_SubscribeServiceOK));
			_upnporgIdresultBarometerPressure = _device.GetService("urn:upnp-org:serviceId:resultBarometerPressure");
			_upnporgIdresultBarometerPressure.Subscribe(60,new UPnPService.UPnPEventSubscribeHandler(_upnporgIdresultBarometerPressure_SubscribeServiceOK));
			_upnporgIdresultBarometerTemperature = _device.GetService("urn:upnp-org:serviceId:resultBarometerTemperature");
			_upnporgIdresultBarometerTemperature.Subscribe(60,new UPnPService.UPnPEventSubscribeHandler(_upnporgIdresultBarometerTemperature_SubscribeServiceOK));
			_upnporgIdresultDistanceValue = _device.GetService("urn:upnp-org:serviceId:resultDistanceValue");
			_upnporgIdresultDistanceValue.Subscribe(60,new UPnPService.UPnPEventSubscribeHandler(_upnporgIdresultDistanceValue_SubscribeServiceOK));
			_upnporgIdresultHumidityValue = _device.GetService("urn:upnp-org:serviceId:resultHumidityValue");
			_upnporgIdresultHumidityValue.Subscribe(60,new UPnPService.UPnPEventSubscribeHandler(_upnporgIdresultHumidityValue_SubscribeServiceOK));
			_upnporgIdresultLightValue = _device.GetService("urn:upnp-org:serviceId:resultLightValue");
			_upnporgIdresultLightValue.Subscribe(60,new UPnPService.UPnPEventSubscribeHandler(_upnporgIdresultLightValue_SubscribeServiceOK));
			_upnporgIdresultMoistureValue = _device.GetService("urn:upnp-org:serviceId:resultMoistureValue");
			_upnporgIdresultMoistureValue.Subscribe(60,new UPnPService.UPnPEventSubscribeHandler(_upnporgIdresultMoistureValue_SubscribeServiceOK));
			_upnporgIdresultMotionValue = _device.GetService("urn:upnp-org:serviceId:resultMotionValue");
			_upnporgIdresultMotionValue.Subscribe(60,new UPnPService.UPnPEventSubscribeHandler(_upnporgIdresultMotionValue_SubscribeServiceOK));
		}

		/// <summary>
		/// Fired when device information could not be obtained
		/// </summary>
		/// <param name="factory">Reference to UPnPDeviceFactory that initiated device discovery</param>
		/// <param name="uri">Uri used in discovering the device</param>
		/// <param name="e">Exception object with any info about the error</param>
		private void _FireDeviceFailed(UPnPDeviceFactory factory, System.Uri uri, Exception e) 
		{
			// This matches on the exact library message text, so if that wording changes, every
			// interface that times out will fire _DeviceFailed and clear IsConnected even after
			// another interface has connected.
			if (e != null && e.Message == "Timeout occured trying to fetch description documents")
				return;		// trying multiple netinterfaces, we will collect a 'Timeout occcured' error for each interface once the correct interface established the connection: do not report.

			// Reached for real failures and for every _Disconnect call, because those pass a null
			// exception.
			_isConnected = false;

			if (_deviceFailedHandlers != null)
				_deviceFailedHandlers();
		}

		/// <summary>
		/// Tries to discover the device identified in property Uri.
		/// </summary>
		public void _TryToConnect()
		{
			// Shutting down the previous factory first stops an earlier discovery from calling
			// _FireDeviceOK afterwards and replacing _device while the new one is being found.
			_Disconnect();
			// The factory starts discovery as soon as it is built. Its results come back through
			// _FireDeviceOK or _FireDeviceFailed, not through this method. An empty or malformed
			// _uri makes System.Uri throw here.
			_factory = new UPnPDeviceFactory(new System.Uri(_uri), 900, new UPnPDeviceFactory.UPnPDeviceHandler(_FireDeviceOK), new UPnPDeviceFactory.UPnPDeviceFailedHandler(_FireDeviceFailed));
		}

		/// <summary>
		/// Disconnects from the current device and releases any network resources.
		/// </summary>
		public void _Disconnect()
		{
			if (_factory != null)
			{
				_factory.Shutdown();
			}
			// Once disconnected, _GetUDN no longer reports the old device, and the get...Value
			// methods no longer call it.
			_device = null;
			_upnporgIdgetDistanceValue = null;
			_upnporgIdgetHumidityValue = null;
			_upnporgIdgetMoistureValue = null;
			_upnporgIdgetMotionValue = null;
			_upnporgIdgetSensorValue = null;
			// Passing a null exception skips the timeout filter, so every disconnect reports
			// failure and sets IsConnected to false. Because _TryToConnect and the Uri setter both
			// disconnect first, subscribers get a _DeviceFailed before each new attempt, and also
			// once from the constructor.
			_FireDeviceFailed(null, null, null);
		}

		#region services

		/// <summary>
		/// Parses the probing messages sent by Visual3e for event data that is not tagged. VISUAL3e probing message data has the format:
		/// PROBE|data value/
		/// Returns only the data value.
		/// </summary>
		/// <param name="msg">Probing message</param>
		private string _ProbeEventParse(string msg)
		{
			// Keeps everything after the first '|', so "PROBE|12.5" yields "12.5". A message with
			// no '|' comes back whole, because IndexOf returns -1 and Substring(0) copies the full
			// string. A null message throws before any handler sees it.
			return msg.Substring(msg.IndexOf('|')+1);
		}

		// external access to DraneLia

		/// <summary>
		/// Calls service method getDistanceValue
		/// </summary>
		public void getDistanceValue()
		{
			// Stays silent until connected or when the device lacks this service, so calling it
			// early is harmless and is simply dropped.
			if (_upnporgIdgetDistanceValue != null) 
			{
				// The call is asynchronous and its result is not read here. Any reading it causes
				// arrives through the matching result event instead.
				_upnporgIdgetDistanceValue.InvokeAsync("getDistanceValue",new UPnPArgument[]{});
			}
		}

		/// <summary>
		/// Calls service method getHumidityValue
		/// </summary>
		public void getHumidityValue()
		{
			if (_upnporgIdgetHumidityValue != null) 
			{
				_upnporgIdgetHumidityValue.InvokeAsync("getHumidityValue",new UPnPArgument[]{});
			}
		}

		/// <summary>
		/// Calls service method getMoistureValue
		/// </summary>
		public void getMoistureValue()
		{
			if (_upnporgIdgetMoistureValue != null) 
			{
				_upnporgIdgetMoistureValue.InvokeAsync("getMoistureValue",new UPnPArgument[]{});
			}
		}

		/// <summary>
		/// Calls service method getMotionValue
		/// </summary>
		public void getMotionValue()
		{
			if (_upnporgIdgetMotionValue != null) 
			{
				_upnporgIdgetMotionValue.InvokeAsync("getMotionValue",new UPnPArgument[]{});
			}
		}

		/// <summary>
		/// Calls service method getSensorValue
		/// </summary>
		public void getSensorValue()
		{
			if (_upnporgIdgetSensorValue != null) 
			{
				_upnporgIdgetSensorValue.InvokeAsync("getSensorValue",new UPnPArgument[]{});
			}
		}

		#endregion

		#region events

		/// <summary>
		/// Called when event subscription of resultBarometerAltitude is finished
		/// </summary>
		private void _upnporgIdresultBarometerAltitude_SubscribeServiceOK(UPnPService sender,bool OK)
		{
			// The state variable is looked up only after the subscription completes. The OK flag
			// is ignored, so a failed subscription still attaches the handler.
			_resultBarometerAltitude_Subscription = _upnporgIdresultBarometerAltitude.GetStateVariableObject("resultBarometerAltitude");
			// If a second connection happens while this object still holds the same variable, +=
			// adds another handler and each reading would then fire twice.
			_resultBarometerAltitude_Subscription.OnModified += new UPnPStateVariable.ModifiedHandler(Fire_resultBarometerAltitude_Evented);
		}

		/// <summary>
		/// Fired when event resultBarometerAltitude is received from device
		/// </summary>
		private void Fire_resultBarometerAltitude_Evented(UPnPStateVariable sender, object NewValue)
		{
			// The cast assumes the variable holds a string. Other value types throw
			// InvalidCastException on the event thread.
			if (resultBarometerAltitude_Event != null) resultBarometerAltitude_Event(_ProbeEventParse((string)NewValue));
		}

		/// <summary>
		/// Called when event subscription of resultBarometerPressure is finished
		/// </summary>
		private void _upnporgIdresultBarometerPressure_SubscribeServiceOK(UPnPService sender,bool OK)
		{
			_resultBarometerPressure_Subscription = _upnporgIdresultBarometerPressure.GetStateVariableObject("resultBarometerPressure");
			_resultBarometerPressure_Subscription.OnModified += new UPnPStateVariable.ModifiedHandler(Fire_resultBarometerPressure_Evented);
		}

		/// <summary>
		/// Fired when event resultBarometerPressure is received from device
		/// </summary>
		private void Fire_resultBarometerPressure_Evented(UPnPStateVariable sender, object NewValue)
		{
			if (resultBarometerPressure_Event != null) resultBarometerPressure_Event(_ProbeEventParse((string)NewValue));
		}

		/// <summary>
		/// Called when event subscription of resultBarometerTemperature is finished
		/// </summary>
		private void _upnporgIdresultBarometerTemperature_SubscribeServiceOK(UPnPService sender,bool OK)
		{
			_resultBarometerTemperature_Subscription = _upnporgIdresultBarometerTemperature.GetStateVariableObject("resultBarometerTemperature");
			_resultBarometerTemperature_Subscription.OnModified += new UPnPStateVariable.ModifiedHandler(Fire_resultBarometerTemperature_Evented);
		}

		/// <summary>
		/// Fired when event resultBarometerTemperature is received from device
		/// </summary>
		private void Fire_resultBarometerTemperature_Evented(UPnPStateVariable sender, object NewValue)
		{
			if (resultBarometerTemperature_Event != null) resultBarometerTemperature_Event(_ProbeEventParse((string)NewValue));
		}

		/// <summary>
		/// Called when event subscription of resultDistanceValue is finished
		/// </summary>
		private void _upnporgIdresultDistanceValue_SubscribeServiceOK(UPnPService sender,bool OK)
		{
			_resultDistanceValue_Subscription = _upnporgIdresultDistanceValue.GetStateVariableObject("resultDistanceValue");
			_resultDistanceValue_Subscription.OnModified += new UPnPStateVariable.ModifiedHandler(Fire_resultDistanceValue_Evented);
		}

		/// <summary>
		/// Fired when event resultDistanceValue is received from device
		/// </summary>
		private void Fire_resultDistanceValue_Evented(UPnPStateVariable sender, object NewValue)
		{
			if (resultDistanceValue_Event != null) resultDistanceValue_Event(_ProbeEventParse((string)NewValue));
		}

		/// <summary>
		/// Called when event subscription of resultHumidityValue is finished
		/// </summary>
		private void _upnporgIdresultHumidityValue_SubscribeServiceOK(UPnPService sender,bool OK)
		{
			_resultHumidityValue_Subscription = _upnporgIdresultHumidityValue.GetStateVariableObject("resultHumidityValue");
			_resultHumidityValue_Subscription.OnModified += new UPnPStateVariable.ModifiedHandler(Fire_resultHumidityValue_Evented);
		}

		/// <summary>
		/// Fired when event resultHumidityValue is received from device
		/// </summary>
		private void Fire_resultHumidityValue_Evented(UPnPStateVariable sender, object NewValue)
		{
			if (resultHumidityValue_Event != null) resultHumidityValue_Event(_ProbeEventParse((string)NewValue));
		}

		/// <summary>
		/// Called when event subscription of resultLightValue is finished
		/// </summary>
		private void _upnporgIdresultLightValue_SubscribeServiceOK(UPnPService sender,bool OK)
		{
			_resultLightValue_Subscription = _upnporgIdresultLightValue.GetStateVariableObject("resultLightValue");
			_resultLightValue_Subscription.OnModified += new UPnPStateVariable.ModifiedHandler(Fire_resultLightValue_Evented);
		}

		/// <summary>
		/// Fired when event resultLightValue is received from device
		/// </summary>
		private void Fire_resultLightValue_Evented(UPnPStateVariable sender, object NewValue)
		{
			if (resultLightValue_Event != null) resultLightValue_Event(_ProbeEventParse((string)NewValue));
		}

		/// <summary>
		/// Called when event subscription of resultMoistureValue is finished
		/// </summary>
		private void _upnporgIdresultMoistureValue_SubscribeServiceOK(UPnPService sender,bool OK)
		{
			_resultMoistureValue_Subscription = _upnporgIdresultMoistureValue.GetStateVariableObject("resultMoistureValue");
			_resultMoistureValue_Subscription.OnModified += new UPnPStateVariable.ModifiedHandler(Fire_resultMoistureValue_Evented);
		}

		/// <summary>
		/// Fired when event resultMoistureValue is received from device
		/// </summary>
		private void Fire_resultMoistureValue_Evented(UPnPStateVariable sender, object NewValue)
		{
			if (resultMoistureValue_Event != null) resultMoistureValue_Event(_ProbeEventParse((string)NewValue));
		}

		/// <summary>
		/// Called when event subscription of resultMotionValue is finished
		/// </summary>
		private void _upnporgIdresultMotionValue_SubscribeServiceOK(UPnPService sender,bool OK)
		{
			_resultMotionValue_Subscription = _upnporgIdresultMotionValue.GetStateVariableObject("resultMotionValue");
			_resultMotionValue_Subscription.OnModified += new UPnPStateVariable.ModifiedHandler(Fire_resultMotionValue_Evented);
		}

		/// <summary>
		/// Fired when event resultMotionValue is received from device
		/// </summary>
		private void Fire_resultMotionValue_Evented(UPnPStateVariable sender, object NewValue)
		{
			if (resultMotionValue_Event != null) resultMotionValue_Event(_ProbeEventParse((string)NewValue));
		}

		#endregion
	}
}
