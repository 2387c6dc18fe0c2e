/*
 * Answers connection operation checks by asking the record held by the base class whether a fixed
 * capability name is set, with one name per property.
 */
using System;
using WCFInterface = Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
	internal class ConnectionCapabilitiesProxy : CapabilitiesProxy, IConnectionCapabilities
	{
		public ConnectionCapabilitiesProxy(WCFInterface.CCTResourceCapabilities caps) : base(caps)
		{
		}

		//Group1 method capabilities
		public Boolean CanAccept
		{
			get { return _caps.IsSet("Accept"); }
		}

		public Boolean CanDisconnect
		{
			get { return _caps.IsSet("Disconnect"); }
		}

		public Boolean CanPark
		{
			get { return _caps.IsSet("Park"); }
		}

		public Boolean CanRedirect
		{
			get { return _caps.IsSet("Redirect"); }
		}

		public Boolean CanReject
		{
			get { return _caps.IsSet("Reject"); }
		}

		//Group 2 method capabilities
		public Boolean CanAlert
		{
			// Alert is grouped apart from the five group-one operations but is checked the same
			// way.
			get { return _caps.IsSet("Alert"); }
		}
	}
}
