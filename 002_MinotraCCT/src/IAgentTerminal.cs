namespace Minotra.CCT
{
    /// <summary>
    /// Represents a terminal that an agent can log in to.
    /// </summary>
    public interface IAgentTerminal : ITerminal
    {
        /// <summary>
        /// Settable per terminal as well as per agent through IAgent.IsReady.
        /// </summary>
        bool IsReady { get; set; }

        string NotReadyReasonCode { get; set; }

        string LoginID { get; }

        event ForcedAnswerEventHandler ForcedAnswer;

        /// <summary>
        /// Login is done by login ID on a terminal, as opposed to IAgent, which logs in by its own
        /// identity.
        /// </summary>
        void Login(string loginID);

        void Login(string loginID, AgentState initialState);

        void Login(string loginID, string password);

        void Login(string loginID, string password, AgentState initialState);

        void Logout();

        void CallSupervisor(IAddress address);
    }

    /// <summary>
    /// The operations currently available on an <see cref="IAgentTerminal"/>.
    /// </summary>
    public interface IAgentTerminalCapabilities : ITerminalCapabilities, ICapabilities
    {
        /// <summary>
        /// Declares ICapabilities again alongside the base interface; this is harmless in C#.
        /// </summary>
        bool CanLogin { get; }
        bool CanLogout { get; }
        bool CanGetReadyStatus { get; }
        bool CanSetReadyStatus { get; }
        bool CanGetNotReadyReason { get; }
        bool CanSetNotReadyReason { get; }
        bool CanCallSupervisor { get; }
        bool CanForcedAnswer { get; }
    }

    /// <summary>
    /// Represents a terminal connection on an agent terminal.
    /// </summary>
    public interface IAgentTerminalConnection : ITerminalConnection
    {
        /// <summary>
        /// Raises an emergency on the current call.
        /// </summary>
        void Emergency();

        string ActivityCode { get; set; }
    }

    /// <summary>
    /// The operations currently available on an <see cref="IAgentTerminalConnection"/>.
    /// </summary>
    public interface IAgentTerminalConnectionCapabilities : ITerminalConnectionCapabilities, ICapabilities
    {
        bool CanEmergency { get; }
        bool CanGetActivityCode { get; }
        bool CanSetActivityCode { get; }
    }
}
