/*
 * Reports the routing and treatment capabilities of a route point connection, each property
 * checking whether the flag of that exact name is set in the capability set held by the base
 * class; it keeps no state beyond what the base class holds.
 */
using Minotra.CCT;
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer {
	internal class RoutePointConnectionCapabilitiesProxy
	: ConnectionCapabilitiesProxy, IRoutePointConnectionCapabilities {

		public RoutePointConnectionCapabilitiesProxy(CCTResourceCapabilities caps)
		: base (caps)
		{}

		#region IRoutePointConnectionCapabilities Members
		public bool CanRetrieve {
			get {return _caps.IsSet("Retrieve");}
		}

		public bool CanRoute {
			get {return _caps.IsSet("Route");}
		}

		public bool CanGiveSilence {
			get {return _caps.IsSet("GiveSilence");}
		}

		public bool CanGiveBusy {
			get {return _caps.IsSet("GiveBusy");}
		}

		public bool CanGiveOverflow {
			get {return _caps.IsSet("GiveOverflow");}
		}

		public bool CanGiveRingback {
			get {return _caps.IsSet("GiveRingback");}
		}

		public bool CanGiveMusic {
			get {return _caps.IsSet("GiveMusic");}
		}

		public bool CanGiveRAN {
			get {return _caps.IsSet("GiveRAN");}
		}

		public bool CanGiveIVR {
			get {return _caps.IsSet("GiveIVR");}
		}
		#endregion
	}
}
