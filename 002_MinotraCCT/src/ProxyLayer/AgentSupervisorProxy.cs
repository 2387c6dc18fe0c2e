using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
    /// <summary>
    /// A supervisor is an agent in every respect here. Only UserType differs, and it reports
    /// AgentSupervisor.
    /// </summary>
    internal class AgentSupervisorProxy : AgentProxy, ISupervisor
    {
        /// <summary>
        /// Create the AgentSupervisorProxy object.
        /// </summary>
        /// <param name="session">Local session object.</param>
        /// <param name="resDesc">Server resource description.</param>
        internal AgentSupervisorProxy(SessionProxy session, CCTResourceDescription resDesc)
            : base(session, resDesc)
        {
        }

        #region ISupervisor - Implementation

        /// <summary>
        /// Returns the enumerated value of the user type.
        /// </summary>
        /// <value>A value of <see cref="UserType.AgentSupervisor"/>
        /// identifies this user as a CCT AgentSupervisor.
        /// </value>
        public override UserType UserType
        {
            get { return UserType.AgentSupervisor; }
        }

        #endregion
    }
}
