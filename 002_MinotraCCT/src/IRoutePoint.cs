/*
 * Declares a route point address that a client can take control of and release, and its
 * connections. A connection can be given music, RAN, IVR, ringback, busy, overflow or silence
 * treatments, or routed to a destination. Each Give method returns an ITreatmentConnection, and
 * both the address and the connection have capability flags for the same treatments.
 */
namespace Minotra.CCT
{
    /// <summary>
    /// Represents a route point address.
    /// </summary>
    public interface IRoutePointAddress : IAddress
    {
        /// <summary>
        /// Control and ReleaseControl take no arguments and return nothing; IsControlled is the
        /// property to read for the current control status.
        /// </summary>
        void Control();

        bool IsControlled { get; }

        void ReleaseControl();
    }

    /// <summary>
    /// The operations currently available on an <see cref="IRoutePointAddress"/>.
    /// </summary>
    public interface IRoutePointAddressCapabilities : IAddressCapabilities, ICapabilities
    {
        bool CanControl { get; }
        bool CanGetControlStatus { get; }
        bool CanRelease { get; }
        bool CanGiveBusy { get; }
        bool CanGiveIVR { get; }
        bool CanGiveMusic { get; }
        bool CanGiveOverflow { get; }
        bool CanGiveRAN { get; }
        bool CanGiveRingback { get; }
        bool CanGiveSilence { get; }
    }

    /// <summary>
    /// Represents a connection at a route point address.
    /// </summary>
    public interface IRoutePointConnection : IConnection
    {
        Treatment CurrentTreatment { get; }

        ITreatmentConnection GiveMusic(string address, string genre);

        /// <summary>
        /// GiveRAN and GiveIVR take an interruptible flag, and GiveMusic takes a genre; ringback,
        /// busy, overflow and silence take no arguments.
        /// </summary>
        ITreatmentConnection GiveRAN(string address, string filename, bool interruptible);

        ITreatmentConnection GiveIVR(string address, string uri, bool interruptible);

        ITreatmentConnection GiveRingback();

        ITreatmentConnection GiveBusy();

        ITreatmentConnection GiveOverflow();

        ITreatmentConnection GiveSilence();

        IConnection Route(string destAddress);

        void Retrieve(IAgentAddress address);
    }

    /// <summary>
    /// The operations currently available on an <see cref="IRoutePointConnection"/>.
    /// </summary>
    public interface IRoutePointConnectionCapabilities : IConnectionCapabilities, ICapabilities
    {
        bool CanRetrieve { get; }
        bool CanRoute { get; }
        bool CanGiveSilence { get; }
        bool CanGiveBusy { get; }
        bool CanGiveOverflow { get; }
        bool CanGiveRingback { get; }
        bool CanGiveMusic { get; }
        bool CanGiveRAN { get; }
        bool CanGiveIVR { get; }
    }
}
