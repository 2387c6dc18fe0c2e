/*
 * Declares an agent user: login and logout, ready state, terminals and supervisor, and offsite
 * login and recovery, with a matching capability interface of Can flags. IsReady can be set, while
 * ReadyState is read-only and its AgentReadyState values separate more states, such as after-call
 * work and pending changes, than a single flag can.
 */
using System;

namespace Minotra.CCT
{
    /// <summary>
    /// Represents a contact center agent.
    /// </summary>
    public interface IAgent : IUser
    {
        [Obsolete("The Capabilities property will be removed in future versions.  Use the GetCapabilities method instead.", false)]
        IAgentCapabilities Capabilities { get; }

        IAgentCapabilities GetCapabilities();

        bool IsLoggedIn { get; }

        bool IsReady { get; set; }

        string NotReadyReasonCode { get; set; }

        AgentReadyState ReadyState { get; }

        IAgentTerminal[] Terminals { get; }

        string[] ContactTypes { get; }

        IAgentTerminal StaticVoiceTerminal { get; set; }

        ISupervisor Supervisor { get; }

        void Login();

        void Login(string password);

        /// <summary>
        /// The four Login overloads combine an optional password with an optional initial
        /// AgentState, NotReady or Ready.
        /// </summary>
        void Login(AgentState initialState);

        void Login(string password, AgentState initialState);

        void Logout();

        /// <summary>
        /// Takes a contact ID string rather than an IContact.
        /// </summary>
        void Retrieve(string contactID);

        OffsiteAgentSettings OffsiteSettings { get; }

        /// <summary>
        /// Obsolete with a warning only, so callers still compile; CanSetOffsiteServer remains in
        /// the capability interface.
        /// </summary>
        [Obsolete("The OffsiteServer property is no longer used by the Communication Control Toolkit.", false)]
        ServerEndpoint OffsiteServer { get; set; }

        OffsiteAgentStatus OffsiteStatus { get; }

        void LoginOffsite(string offsitePhone, string password);

        void RecoverOffsite();
    }

    /// <summary>
    /// The operations currently available on an <see cref="IAgent"/>.
    /// </summary>
    public interface IAgentCapabilities : ICapabilities
    {
        bool CanLogin { get; }
        bool CanLogout { get; }
        bool CanGetReadyStatus { get; }
        bool CanSetReadyStatus { get; }
        bool CanGetNotReadyReason { get; }
        bool CanSetNotReadyReason { get; }
        bool CanSetAfterCallWork { get; }
        bool CanSetStaticVoiceTerminal { get; }
        bool CanRetrieve { get; }
        bool CanGetSupervisor { get; }
        bool CanSetOffsiteServer { get; }
        bool CanGetOffsiteStatus { get; }
        bool CanLoginOffsite { get; }
        bool CanRecoverOffsite { get; }
    }
}
