// Does the host's part for the bean, as the WComp container would: builds a DraneLia, prints each event
// it raises, and runs one command a line from standard input until it ends.
using System;
using System.Collections.Generic;
using WComp.Beans;
using WComp.UPnPDevice;

namespace Example
{
	public static class Program
	{
		public static void Main()
		{
			// Handlers are attached after the constructor returns, so they see only events raised
			// from here on.
			var bean = new DraneLia();
			bean._DeviceOK += () => Console.WriteLine("_DeviceOK");
			bean._DeviceFailed += () => Console.WriteLine("_DeviceFailed");
			bean._UDN += value => Console.WriteLine("_UDN " + value);
			bean.resultBarometerAltitude_Event += value => Console.WriteLine("resultBarometerAltitude_Event " + value);
			bean.resultBarometerPressure_Event += value => Console.WriteLine("resultBarometerPressure_Event " + value);
			bean.resultBarometerTemperature_Event += value => Console.WriteLine("resultBarometerTemperature_Event " + value);
			bean.resultDistanceValue_Event += value => Console.WriteLine("resultDistanceValue_Event " + value);
			bean.resultHumidityValue_Event += value => Console.WriteLine("resultHumidityValue_Event " + value);
			bean.resultLightValue_Event += value => Console.WriteLine("resultLightValue_Event " + value);
			bean.resultMoistureValue_Event += value => Console.WriteLine("resultMoistureValue_Event " + value);
			bean.resultMotionValue_Event += value => Console.WriteLine("resultMotionValue_Event " + value);

			// A line must equal a key exactly, case included, to run that method.
			var methods = new Dictionary<string, Action>
			{
				{ "getDistanceValue", bean.getDistanceValue },
				{ "getHumidityValue", bean.getHumidityValue },
				{ "getMoistureValue", bean.getMoistureValue },
				{ "getMotionValue", bean.getMotionValue },
				{ "getSensorValue", bean.getSensorValue },
				{ "_GetUDN", bean._GetUDN },
				{ "_TryToConnect", bean._TryToConnect },
				{ "_Disconnect", bean._Disconnect },
			};
			string line;
			// ReadLine gives null at the end of input, which ends the program.
			while ((line = Console.ReadLine()) != null)
			{
				Action method;
				// A bare "Uri" sets an empty Uri, and "Uri X" sets X, the text after the fourth
				// character.
				if (methods.TryGetValue(line, out method))
					method();
				else if (line == "Uri" || line.StartsWith("Uri "))
					bean.Uri = line.Length > 4 ? line.Substring(4) : "";
				else if (line == "IsConnected")
					Console.WriteLine("IsConnected " + ((IProxyBean)bean).IsConnected);
				else
					Console.WriteLine("unknown command: " + line);
			}
		}
	}
}
