using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
	/// <summary>
	/// An object of this type details the set of operations and method parameters available on a particular connection.
	/// </summary>
	/// <remarks>
	///     This sort of object is returned from the set of "get capabilities" methods exposed from class
	///     <see cref="AgentConnectionCapabilitiesProxy" />.
	/// </remarks>
	internal class AgentConnectionCapabilitiesProxy: ConnectionCapabilitiesProxy, IAgentConnectionCapabilities
	{
		/// <summary>
		/// Adds no members of its own; all capability checks come from ConnectionCapabilitiesProxy.
		/// </summary>
		public AgentConnectionCapabilitiesProxy(CCTResourceCapabilities caps) : base(caps)
		{
		}
	}
}
