// A plain stand-in for the WComp bean container's own types (namespace WComp.Beans), which no package
// registry serves. It holds only what DraneLia uses, so that the bean builds and a plain host can run it.
using System;

namespace WComp.Beans
{
	/// <summary>
	/// Marks a class as a bean that the container can create, in the given category
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class BeanAttribute: Attribute
	{
		public BeanAttribute(string category)
		{
			Category = category;
		}

		public string Category { get; }
	}

	/// <summary>
	/// A bean that stands for a remote device; the host reads its connection state through it
	/// </summary>
	public interface IProxyBean
	{
		bool IsConnected { get; }
	}

	public delegate void VoidEventHandler();

	public delegate void StringEventHandler(string value);
}
