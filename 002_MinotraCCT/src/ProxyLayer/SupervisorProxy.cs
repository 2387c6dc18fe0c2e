/*
 * Supervisor proxy that takes all its behaviour from UserProxy and only reports its UserType as
 * Supervisor.
 */
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
    /// <summary>
    /// Client-side implementation of a ContactCenter Supervisor
    /// </summary>
    internal class SupervisorProxy : UserProxy, ISupervisor
    {
        internal SupervisorProxy(SessionProxy session, CCTResourceDescription resDesc) : base(session, resDesc)
        { }

        public override UserType UserType
        {
            // A constant, so no remote call is needed to learn the type.
            get { return UserType.Supervisor; }
        }
    }

}
