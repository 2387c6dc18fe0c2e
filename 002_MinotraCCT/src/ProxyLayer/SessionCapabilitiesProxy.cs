/*
 * Reports which session-level operations the server allows, with each property asking the wrapped
 * capabilities record whether its named entry is set.
 */
using System;
using WCFInterface = Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
	internal class SessionCapabilitiesProxy : CapabilitiesProxy, ISessionCapabilities
	{
		/// <summary>
		/// These public constants let other code use the same capability names that these
		/// properties query, keeping the strings in one place.
		/// </summary>
		public const string AcquireResourcesCapString = "AcquireResources";
        public const string GetServerTimeCapString = "GetServerTime";
        public const string ForceDisconnectCapString = "ForceDisconnect";
        public const string GetContactCenterCodesCapString = "GetContactCenterCodes";
        public const string GetLastLoginTimeCapString = "GetLastLoginTime";


		public SessionCapabilitiesProxy(WCFInterface.CCTResourceCapabilities caps) : base(caps)
		{
		}

		#region ISessionCapabilities Members

		/// <summary>
		/// Each getter calls IsSet on every read, so the result follows the record's current
		/// contents rather than a value copied at construction.
		/// </summary>
		public Boolean CanAcquireResources
		{
			get { return _caps.IsSet(AcquireResourcesCapString); }
		}

        public Boolean CanGetServerTime
        {
            get { return _caps.IsSet(GetServerTimeCapString); }
        }

		public Boolean CanForceDisconnect
		{
			get { return _caps.IsSet(ForceDisconnectCapString); }
		}

        public Boolean CanGetContactCenterCodes
        {
            get { return _caps.IsSet(GetContactCenterCodesCapString); }
        }

        public Boolean CanGetLastLoginTime
        {
            get { return _caps.IsSet(GetLastLoginTimeCapString); }
        }

		#endregion
	}
}
