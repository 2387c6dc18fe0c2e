/*
 * Reports which call features an address supports by asking the inherited _caps object whether a
 * named capability is set. Each property passes its own fixed name string to IsSet on every read,
 * and this class caches none of the answers.
 */
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
	class AddressCapabilitiesProxy : CapabilitiesProxy, IAddressCapabilities
	{
		/// <summary>
		/// Hands the capabilities straight to the base constructor; this class declares no fields
		/// of its own.
		/// </summary>
		public AddressCapabilitiesProxy(CCTResourceCapabilities caps)
			: base(caps)
		{
		}

		public bool CanOriginate
		{
			get
			{
				return _caps.IsSet("Originate");
			}
		}

		public bool CanTransfer
		{
			get
			{
				return _caps.IsSet("Transfer");
			}
		}

		public bool CanConference
		{
			get
			{
				return _caps.IsSet("Conference");
			}
		}

		public bool CanConsult
		{
			get
			{
				return _caps.IsSet("Consult");
			}
		}

		public bool CanDoNotDisturb
		{
			get
			{
				return _caps.IsSet("DoNotDisturb");
			}
		}

		public bool CanForward
		{
			get
			{
				return _caps.IsSet("Forward");
			}
		}

		public bool CanGetMessageWaiting
		{
			get
			{
				return _caps.IsSet("GetMessageWaiting");
			}
		}

		public bool CanSetMessageWaiting
		{
			get
			{
				return _caps.IsSet("SetMessageWaiting");
			}
		}

		public bool CanBargeIn
		{
			get
			{
				return _caps.IsSet("BargeIn");
			}
		}

		public bool CanObserve
		{
			get
			{
				return _caps.IsSet("Observe");
			}
		}

		public bool CanWhisper
		{
			get
			{
				return _caps.IsSet("Whisper");
			}
		}
	}
}
