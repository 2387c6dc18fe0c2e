namespace Minotra.CCT
{
    /// <summary>
    /// Represents a supervisor of agents.
    /// </summary>
    public interface ISupervisor : IUser
    {
        IAgent[] Agents { get; }

        /// <summary>
        /// These operations may make the server send the matching NotificationCode to the agent.
        /// </summary>
        void ForceLogout(IAgent agent);

        void ForceReady(IAgent agent);

        /// <summary>
        /// reasonCode is passed on as the agent's not-ready reason.
        /// </summary>
        void ForceNotReady(IAgent agent, string reasonCode);
    }
}
