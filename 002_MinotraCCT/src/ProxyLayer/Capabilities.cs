/*
 * Capability flag views over a wrapped CCTResourceCapabilities. The agent view answers each
 * Can-property by testing one named capability with _caps.IsSet, while the user view adds nothing
 * of its own to CapabilitiesProxy.
 */
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
	#region UserCapabilitiesProxy

	internal class UserCapabilitiesProxy : CapabilitiesProxy, IUserCapabilities
	{
		public UserCapabilitiesProxy(CCTResourceCapabilities caps) : base(caps) { }
	}

	#endregion

	#region AgentCapabilitiesProxy

	internal class AgentCapabilitiesProxy : UserCapabilitiesProxy, IAgentCapabilities
	{
		public AgentCapabilitiesProxy(CCTResourceCapabilities caps) : base(caps) { }

		/// <summary>
		/// Every flag below is a plain IsSet lookup, so a capability name missing from the wrapped
		/// set reads as false.
		/// </summary>
		public bool CanLogin { get { return _caps.IsSet("Login"); } }

		public bool CanLogout { get { return _caps.IsSet("Logout"); } }

		public bool CanGetReadyStatus { get { return _caps.IsSet("GetReadyStatus"); } }

		public bool CanSetReadyStatus { get { return _caps.IsSet("SetReadyStatus"); } }

		public bool CanGetNotReadyReason { get { return _caps.IsSet("GetNotReadyReason"); } }

		public bool CanSetNotReadyReason { get { return _caps.IsSet("SetNotReadyReason"); } }

		/// <summary>
		/// Tests the capability named SetACWCode, not one named after the property.
		/// </summary>
		public bool CanSetAfterCallWork { get { return _caps.IsSet("SetACWCode"); } }

		public bool CanSetStaticVoiceTerminal { get { return _caps.IsSet("SetStaticVoiceTerminal"); } }

		public bool CanRetrieve { get { return _caps.IsSet("Retrieve"); } }

		public bool CanGetSupervisor { get { return _caps.IsSet("GetSupervisor"); } }

		public bool CanSetOffsiteServer { get { return _caps.IsSet("SetOffsiteServer"); } }

		public bool CanGetOffsiteStatus { get { return _caps.IsSet("GetOffsiteStatus"); } }

		public bool CanLoginOffsite { get { return _caps.IsSet("LoginOffsite"); } }

		public bool CanRecoverOffsite { get { return _caps.IsSet("RecoverOffsite"); } }
	}

	#endregion
}
