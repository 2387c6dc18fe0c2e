/*
 * Reports a route point address's control and treatment capabilities, each property checking
 * whether the flag of that exact name is set in the capability set held by the base class as
 * _caps. No state of its own is kept, so every answer comes from the capability set supplied at
 * construction.
 */
using Minotra.CCT;
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer {
	internal class RoutePointAddressCapabilitiesProxy
	: AddressCapabilitiesProxy, IRoutePointAddressCapabilities {

		public RoutePointAddressCapabilitiesProxy(CCTResourceCapabilities caps)
		: base (caps)
		{}

		#region IRoutePointAddressCapabilities Members
		public bool CanControl {
			get {return _caps.IsSet("Control");}
		}

		public bool CanGetControlStatus {
			get {return _caps.IsSet("GetControlStatus");}
		}

		public bool CanRelease {
			get {return _caps.IsSet("Release");}
		}

		public bool CanGiveBusy {
			get {return _caps.IsSet("GiveBusy");}
		}

		public bool CanGiveIVR {
			get {return _caps.IsSet("GiveIVR");}
		}

		public bool CanGiveMusic {
			get {return _caps.IsSet("GiveMusic");}
		}

		public bool CanGiveOverflow {
			get {return _caps.IsSet("GiveOverflow");}
		}

		public bool CanGiveRAN {
			get {return _caps.IsSet("GiveRAN");}
		}

		public bool CanGiveRingback {
			get {return _caps.IsSet("GiveRingback");}
		}

		public bool CanGiveSilence {
			get {return _caps.IsSet("GiveSilence");}
		}
		#endregion
	}
}
