using System;

namespace Minotra.CCT
{
	/// <summary>
	/// Describes a forwarding configuration for an address or terminal.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Forwarding instances are supplied by value to the <see cref="IAddress.SetForwarding(Forwarding[])"/>
	/// or <see cref="ITerminal.SetForwarding(Forwarding[])"/> methods to set
	/// the forwarding configuration for an address or address-terminal association.
	/// Forwarding instances are retrieved by value from the
	/// <see cref="IAddress.GetForwarding()"/> and <see cref="ITerminal.GetForwarding()"/>
	/// methods.
	/// </para>
	/// <para>
	/// Forwarding is expressed
	/// in the form of a const object of type <see cref="Minotra.CCT.Forwarding"/>,
	/// whose values determine the forwarding behaviour, condition(s),
	/// and destination. The ForwardCondition member of the Capabilities
	/// enumeration defines a set of conditions under which an address or
	/// terminal may forward a call.
	/// </para>
	/// </remarks>
	public class Forwarding
	{
		/// <summary>
		/// All four fields are readonly and set once in a constructor, so an instance never changes
		/// after creation.
		/// </summary>
		private readonly ForwardCondition _condition;
		private readonly ForwardFilter _filter;
		private readonly string _destination;
		/// <summary>
		/// Holds "" rather than null unless the filter is SpecificAddress, so OriginatorAddress
		/// never returns null.
		/// </summary>
		private readonly string _originator;

		/// <summary>
		/// Initializes a new <see cref="Forwarding"/> instance to be used as a
		/// value for an unconditional call forwarding configuration with the specified
		/// destination address.
		/// </summary>
		/// <param name="destAddress">The destination address.</param>
		/// <remarks>
		/// <para>
		/// When a Forwarding instance is created using this constructor, the forwarding
		/// condition is by default set to <see cref="Minotra.CCT.ForwardCondition.Always"/>
		/// as defined by <see cref="Minotra.CCT.ForwardCondition.Always"/> enumeration.  This condition
		/// does not check to see if an associated terminal is busy or not, or if the terminal is
		/// unanswered, it will always forward any call made to the address you defined.
		/// </para>
		/// <para>
		/// By default, although the forwarding is unconditional, the forwarding <i>filter</i> <i>is</i>
		/// set to <see cref="Minotra.CCT.ForwardFilter.All"/>.  This means that any/all calls to the address
		/// will be forwarded, regardless of where they originated.
		/// </para>
		/// </remarks>
		public Forwarding(string destAddress)
			: this(destAddress, ForwardCondition.Always, ForwardFilter.All)
		{
		}

		/// <summary>
		/// Initializes a new <see cref="Forwarding"/> instance to be used as a
		/// value for a call forwarding configuration with the specified
		/// destination address and forwarding condition.
		/// </summary>
		/// <param name="destAddress">The destination address.</param>
		/// <param name="condition">Forwarding condition, one of the enumerated
		/// <see cref="Minotra.CCT.ForwardCondition"/> values.</param>
		/// <remarks>
		/// <para>
		/// The default forwarding filter <see cref="Minotra.CCT.ForwardFilter.All"/>
		/// is used.
		/// </para>
		/// </remarks>
		public Forwarding(string destAddress, ForwardCondition condition)
			: this(destAddress, condition, ForwardFilter.All)
		{
		}

		/// <summary>
		/// Initializes a new <see cref="Forwarding"/> instance to be used as a
		/// value for a call forwarding configuration with the specified destination
		/// address, forwarding condition and forwarding filter.
		/// </summary>
		/// <param name="destAddress">The destination address.</param>
		/// <param name="condition">Forwarding condition, one of the enumerated
		/// <see cref="Minotra.CCT.ForwardCondition"/> values.</param>
		/// <param name="filter">Forwarding filter, one of the enumerated
		/// <see cref="Minotra.CCT.ForwardFilter"/> values.</param>
		/// <exception cref="ArgumentNullException"><paramref name="destAddress"/> is <B>null</B>.</exception>
		/// <exception cref="ArgumentException"><paramref name="condition"/> is not a
		/// valid <see cref="Minotra.CCT.ForwardCondition"/> value.</exception>
		/// <exception cref="ArgumentException"><paramref name="filter"/> is not a
		/// valid <see cref="Minotra.CCT.ForwardFilter"/> value.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="filter"/> is set
		/// to <see cref="Minotra.CCT.ForwardFilter.SpecificAddress"/>.  This filter
		/// cannot be used in conjunction with this version of the constructor.</exception>
		public Forwarding(string destAddress, ForwardCondition condition, ForwardFilter filter)
		{
			// Check arguments
			if (destAddress == null)
			{
				// An empty destination string passes this check; only null is rejected.
				throw new ArgumentNullException("destAddress", "The destination address cannot be null.");
			}

			// Enum.IsDefined rejects values cast from integers that match no named member, such as
			// a combined flag value.
			if (!Enum.IsDefined(typeof(ForwardCondition), condition))
			{
				throw new ArgumentException("The value of the condition argument is not a valid forwarding condition.", "condition");
			}

			if (!Enum.IsDefined(typeof(ForwardFilter), filter))
			{
				throw new ArgumentException("The value of the filter argument is not a valid forwarding filter.", "filter");
			}

			// SpecificAddress needs an originator, which only the originatorAddress constructor
			// accepts, so it is refused here.
			if (filter == ForwardFilter.SpecificAddress)
			{
				throw new ArgumentOutOfRangeException("filter", filter, "The SpecificAddress filter cannot be specified in this form of the constructor.");
			}

			_destination = destAddress;
			_condition = condition;
			_filter = filter;
			// Empty rather than null, so ToString and callers reading OriginatorAddress need no
			// null check.
			_originator = "";
		}

		/// <summary>
		/// Initializes a new <see cref="Forwarding"/> instance to be used as a
		/// value for a forwarding configuration with the specified source
		/// (originator) address, destination address and forwarding condition.
		/// </summary>
		/// <param name="destAddress">The destination address.</param>
		/// <param name="condition">Forwarding condition, one of the enumerated
		/// <see cref="Minotra.CCT.ForwardCondition"/> values.</param>
		/// <param name="originatorAddress">Originator (source) address.</param>
		/// <exception cref="ArgumentNullException"><paramref name="destAddress"/> is <B>null</B>.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="originatorAddress"/> is <B>null</B>.</exception>
		/// <exception cref="ArgumentException"><paramref name="condition"/> is not a
		/// valid <see cref="Minotra.CCT.ForwardCondition"/> value.</exception>
		/// <remarks>
		/// The forwarding filter is automatically set to value
		/// <see cref="Minotra.CCT.ForwardFilter.SpecificAddress"/>.
		/// </remarks>
		public Forwarding(string destAddress, ForwardCondition condition, string originatorAddress)
		{
			// Check arguments
			if (destAddress == null)
			{
				throw new ArgumentNullException("destAddress", "The destination address cannot be null.");
			}

			// The originator is required in this form because the filter is fixed to
			// SpecificAddress.
			if (originatorAddress == null)
			{
				throw new ArgumentNullException("originatorAddress", "The originator address cannot be null.");
			}

			if (!Enum.IsDefined(typeof(ForwardCondition), condition))
			{
				throw new ArgumentException("The value of the condition argument is not a valid forwarding condition.", "condition");
			}

			_destination = destAddress;
			_condition = condition;
			// The filter is set here and never taken from the caller, keeping SpecificAddress
			// paired with a non-null originator.
			_filter = ForwardFilter.SpecificAddress;
			_originator = originatorAddress;
		}

		/// <summary>
		/// Returns this instance's forwarding condition.
		/// </summary>
		public ForwardCondition Condition
		{
			get
			{
				return _condition;
			}
		}

		/// <summary>
		/// Returns this instance's destination address.
		/// </summary>
		public string DestinationAddress
		{
			get
			{
				return _destination;
			}
		}

		/// <summary>
		/// Returns this instance's originator (source) address.
		/// </summary>
		public string OriginatorAddress
		{
			get
			{
				return _originator;
			}
		}

		/// <summary>
		/// Returns this instance's forwarding filter.
		/// </summary>
		public ForwardFilter Filter
		{
			get
			{
				return _filter;
			}
		}

		/// <summary>
		/// Returns a string that represents this instance and its properties.
		/// </summary>
		/// <returns>A text description of this instance.</returns>
		public override string ToString()
		{
			// Specified filter?
			if (_filter == ForwardFilter.SpecificAddress)
			{
				// For example, condition Always with originator "100" and destination "200" gives
				// FWD(Always, Orig="100", Dest="200").
				return String.Format("FWD({0}, Orig=\"{1}\", Dest=\"{2}\")", _condition, _originator, _destination);
			}

			// No filter
			return String.Format("FWD({0}, {1}, Dest=\"{2}\")", _condition, _filter, _destination);
		}
	}
}
