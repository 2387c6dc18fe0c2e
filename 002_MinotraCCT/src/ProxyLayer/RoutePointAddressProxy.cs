/*
 * Adds route point control to the address proxy: Control and ReleaseControl forward to the remote
 * methods of the same names, and the controlled flag is held in a local cache that property events
 * fill and the cache reset empties.
 */
using Minotra.CCT;
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer {
	internal class RoutePointAddressProxy : AddressProxy, IRoutePointAddress {
		private PropertyCache<bool> _cachedIsControlled =
			new PropertyCache<bool>();

		public RoutePointAddressProxy(SessionProxy session, CCTResourceDescription resDesc) : base (session, resDesc) {}

		protected override ICapabilities ConvertCapabilities(CCTResourceCapabilities caps) {
			return new RoutePointAddressCapabilitiesProxy(caps);
		}

		/// <summary>
		/// This cache is emptied before the base cache, so after a reset no stale Controlled value
		/// remains.
		/// </summary>
		protected override void ClearPropertyCache() {
			_cachedIsControlled.Clear ();
			base.ClearPropertyCache ();
		}

		protected override Property ConvertProperty (CCTEvent propEvent) {
			switch (propEvent.PropertyName) {
				case "Controlled":
					// The event's new value is stored in the cache before the property is
					// reported, so IsControlled reads the value carried by the event.
					CacheBooleanPropertyValue(
						propEvent.PropertyName,
						_cachedIsControlled,
						propEvent.NewValue);
					return RoutePointAddressProperty.Controlled;
				default:
					return base.ConvertProperty (propEvent);
			}
		}

		#region IRoutePointAddress Members
		public void Control() {
			CallRemoteMethod("Control");
		}

		public bool IsControlled {
			get { return GetCachedBooleanProperty ("IsControlled", _cachedIsControlled);}
		}

		public void ReleaseControl() {
			CallRemoteMethod ("ReleaseControl");
		}
		#endregion
	}
}
