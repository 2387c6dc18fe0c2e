using System;
using Minotra.CCT.WCF;

namespace Minotra.CCT
{
    /// <summary>
    /// Provides information to identify and track an application session.
    /// </summary>
    /// <remarks>
    /// SessionInfo provides public properties that identify the current application session.  This class
    /// is not directly constructed by client code, but is created as part of a new session request or
    /// response.
    /// </remarks>
    public class SessionInfo
    {
        /// <summary>
        /// Every property reads through to this wrapped WCF object, so values reflect it at the
        /// time of reading rather than at construction.
        /// </summary>
        private CCTSessionInfo _wcfSessionInfo;

        internal SessionInfo(CCTSessionInfo wcfInfo)
        {
            _wcfSessionInfo = wcfInfo;
        }

        /// <summary>
        /// Internal identity of the session; the public Number is what applications see.
        /// </summary>
        internal Guid ID
        {
            get { return _wcfSessionInfo.ID; }
        }

        /// <summary>
        /// Provides a unique identifier for the session.
        /// </summary>
        public long Number
        {
            get { return _wcfSessionInfo.Number; }
        }

        /// <summary>
        /// The name of the application being run.
        /// </summary>
        public string Application
        {
            get { return _wcfSessionInfo.Application; }
        }

        /// <summary>
        /// The network address on the machine for the session.
        /// </summary>
        public string Address
        {
            get { return _wcfSessionInfo.Address; }
        }
    } // end class SessionInfo
}
