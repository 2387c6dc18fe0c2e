using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
    /// <summary>
    /// Client-side implementation of a ContactCenter Address
    /// </summary>
    internal class TreatmentAddressProxy : AddressProxy, ITreatmentAddress
    {
        /// <summary>
        /// Adds nothing to AddressProxy; the type exists so the proxy can be exposed as
        /// ITreatmentAddress.
        /// </summary>
        public TreatmentAddressProxy(SessionProxy session, CCTResourceDescription resDesc)
            : base(session, resDesc)
        {
        }
    }
}
