/*
 * Treatment connection proxy: a ConnectionProxy whose four read-only treatment properties each
 * fetch their value from the remote resource by property name, with Identify as the access level.
 */
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
    internal class TreatmentConnectionProxy : ConnectionProxy, ITreatmentConnection
    {
        internal TreatmentConnectionProxy(SessionProxy session, CCTResourceDescription resDesc, AddressProxy address, ContactProxy contact) : base(session, resDesc, address, contact) { }

        #region ITreatmentConnection Members

        public Treatment TreatmentType
        {
            // The string passed here must match the remote property name exactly, and the generic
            // argument gives the enum type the value is read as.
            get { return GetRemoteEnumProperty<Treatment>("TreatmentType", AccessPermissions.Identify); }
        }

        public string TreatmentParameter
        {
            get { return GetRemoteStringProperty("TreatmentParameter", AccessPermissions.Identify); }
        }

        public string ReturnValue
        {
            get { return GetRemoteStringProperty("ReturnValue", AccessPermissions.Identify); }
        }

        public bool IsInterruptible
        {
            get { return GetRemoteBooleanProperty("IsInterruptible", AccessPermissions.Identify); }
        }
        #endregion
    }
}
