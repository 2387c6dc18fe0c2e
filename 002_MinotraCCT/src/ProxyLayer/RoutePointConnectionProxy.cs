/*
 * Proxy for a connection at a route point, which adds routing, retrieval and call treatments
 * (music, announcements, IVR, tones, silence) as remote calls on top of the base connection proxy.
 * Each instance adds itself to its contact's route point connection count at construction and
 * removes itself during initial cleanup. It never exposes terminal connections.
 */
using System;

using Minotra.CCT;
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer {
	internal class RoutePointConnectionProxy : ConnectionProxy, IRoutePointConnection {
		internal RoutePointConnectionProxy(SessionProxy session, CCTResourceDescription resDesc,
			AddressProxy address, ContactProxy contact)
			: base(session, resDesc, address, contact) {
			// The contact is dereferenced here without a check, so a null contact throws
			// NullReferenceException; cleanup pairs this increment with the decrement.
			contact.IncrementRPConnections ();
		}

		protected override void PerformInitialCleanup() {
			// The null check keeps cleanup from throwing when no contact is attached.
			if (ContactProxy != null)
				ContactProxy.DecrementRPConnections ();
			base.PerformInitialCleanup ();
		}

		protected override ICapabilities ConvertCapabilities(CCTResourceCapabilities caps) {
			return new RoutePointConnectionCapabilitiesProxy(caps);
		}

		protected override Property ConvertProperty (CCTEvent propEvent) {
			Property prop = null;
			switch (propEvent.PropertyName) {
				case "Treatment":
					// A Treatment event is only mapped to its property here, and no value is
					// cached.
					prop = RoutePointConnectionProperty.Treatment;
					break;
				default:
					prop = base.ConvertProperty (propEvent);
					break;
			}
			return prop;
		}

		#region IConnection Members
		public override ITerminalConnection[] TerminalConnections {
			get {
				PropertyGetCheck ("TerminalConnections");
				ClientCallTrace ("TerminalConnections.get - 0 terminal connections");
				// After the usual get check and trace, a new empty array is returned, never null.
				return new ITerminalConnection[0];
			}
		}
		#endregion

		#region IRoutePointConnection Members
		public Treatment CurrentTreatment {
			// Reading the treatment needs only Identify permission.
			get { return GetRemoteEnumProperty<Treatment>("CurrentTreatment", AccessPermissions.Identify); }
		}

		public ITreatmentConnection GiveMusic(string address, string genre) {
			// Only the address is validated, and the remaining arguments are passed on as given.
			// The result is cast with 'as', so a reply that is not an ITreatmentConnection gives
			// null rather than an exception.
			ResourceProxy.CheckStringArgument (address, "address");
			return CallRemoteMethod("GiveMusic", address, genre) as ITreatmentConnection;
		}

		public ITreatmentConnection GiveRAN(string address, string filename, bool interruptible) {
			ResourceProxy.CheckStringArgument (address, "address");
			return CallRemoteMethod("GiveRAN", address, filename, interruptible) as ITreatmentConnection;
		}

		public ITreatmentConnection GiveIVR(string address, string uri, bool interruptible) {
			ResourceProxy.CheckStringArgument (address, "address");
			return CallRemoteMethod("GiveIVR", address, uri, interruptible) as ITreatmentConnection;
		}

		public ITreatmentConnection GiveRingback() {
			return CallRemoteMethod("GiveRingback") as ITreatmentConnection;
		}

		public ITreatmentConnection GiveBusy() {
			return CallRemoteMethod("GiveBusy") as ITreatmentConnection;
		}

		public ITreatmentConnection GiveOverflow() {
			return CallRemoteMethod("GiveOverflow") as ITreatmentConnection;
		}

		public ITreatmentConnection GiveSilence() {
			return CallRemoteMethod("GiveSilence") as ITreatmentConnection;
		}

		public IConnection Route (string destAddress) {
			// Only null is rejected here, unlike the CheckStringArgument checks in the Give
			// methods.
			if (destAddress == null)
				throw new ArgumentNullException ("destAddress");

			return CallRemoteMethod ("Route", destAddress) as IConnection;
		}

		public void Retrieve (IAgentAddress address) {
			// The session check converts the interface argument into the AddressProxy that is sent
			// to the server.
			AddressProxy addrProxy = Session.CheckAddressArgument (address, "address");
			CallRemoteVoidMethod ("Retrieve", addrProxy);
		}
		#endregion
	}
}
