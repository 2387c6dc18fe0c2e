using System;

namespace Minotra.CCT
{
	/// <summary>
	/// Message waiting indication
	/// </summary>
	/// <remarks>
	/// <para>
	/// Message waiting instances are supplied by value to the
	/// <see cref="IAddress.SetMessageWaiting"/> or
	/// <see cref="ITerminal.SetMessageWaiting"/> methods to enable or disable
	/// the message waiting indication for an address or address-terminal association.
	/// Message waiting instances are retrieved by value from the
	/// <see cref="IAddress.GetMessageWaiting"/> and
	/// <see cref="ITerminal.GetMessageWaiting"/> methods.
	/// </para>
	/// <para>
	/// A message waiting indicator may provide a simple yes/no indication, or it may
	/// support multiple messages (such as a numeric indication). The
	/// MWI capability can be used to determine the extent of message waiting support
	/// and a factory to determine the exact nature of a message waiting instance.
	/// </para>
	/// </remarks>
	[Serializable]
	public class MessageWaiting
	{
		/// <summary>
		/// Both fields default to false and zero, which the parameterless constructor relies on for
		/// the no-messages state.
		/// </summary>
		private bool _msgsAreWaiting;
		private int _numMsgsWaiting;

		/// <summary>
		/// Initializes a new <see cref="MessageWaiting"/> instance
		/// to indicate that there are no messages waiting.
		/// </summary>
		public MessageWaiting()
		{
		}

		/// <summary>
		/// Initializes a new <see cref="MessageWaiting"/> instance
		/// to indicate that there are one or more messages waiting.
		/// </summary>
		/// <param name="msgsAreWaiting">Message waiting indication; set to <B>true</B>
		/// to activate and <B>false</B> to deactivate the message waiting indication.
		/// </param>
		public MessageWaiting(bool msgsAreWaiting)
		{
			// The count stays zero, so an instance can report waiting messages with
			// NumberOfMessages equal to 0.
			_msgsAreWaiting = msgsAreWaiting;
		}

		/// <summary>
		/// Initializes a new <see cref="MessageWaiting"/> instance
		/// to indicate that there are one or more messages waiting.
		/// </summary>
		/// <param name="numMsgsWaiting">Number of messages waiting.</param>
		public MessageWaiting(int numMsgsWaiting)
		{
			if (numMsgsWaiting < 0)
			{
				throw new ArgumentOutOfRangeException("numMsgsWaiting", "The number of messages waiting cannot be negative.");
			}
			_numMsgsWaiting = numMsgsWaiting;
			// The flag follows the count: 3 gives true, 0 gives false.
			_msgsAreWaiting = numMsgsWaiting > 0;
		}

		/// <summary>
		/// Gets or sets an indication of whether messages are waiting
		/// on an associated address or address-terminal pair.
		/// </summary>
		/// <value><B>true</B> if there are messages waiting; <B>false</B> otherwise.</value>
		public bool IsMessageWaiting
		{
			get
			{
				return _msgsAreWaiting;
			}
			set
			{
				// Setting true leaves the count as it was, so true with a count of 0 is allowed.
				_msgsAreWaiting = value;
				if (!value)
				{
					// Clearing the flag also zeroes the count so a false indication never carries
					// a positive count.
					_numMsgsWaiting = 0;
				}
			}
		}

		/// <summary>
		/// Gets or sets an indication of the number of messages
		/// waiting on an associated address or address-terminal pair.
		/// </summary>
		/// <exception cref="ArgumentOutOfRangeException"><B>value</B> is negative.</exception>
		/// <value>The number of messages waiting.</value>
		public int NumberOfMessages
		{
			get
			{
				return _numMsgsWaiting;
			}
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("value", "The number of messages waiting cannot be negative.");
				}
				_numMsgsWaiting = value;
				// As in the constructor, setting 5 turns the flag on and setting 0 turns it off.
				_msgsAreWaiting = value > 0;
			}
		}

		/// <summary>
		/// Returns a string that represents this instance and its properties.
		/// </summary>
		/// <returns>A text description of this instance.</returns>
		public override string ToString()
		{
			return string.Format("MessageWaiting[{0},{1}]", _msgsAreWaiting, _numMsgsWaiting);
		}
	}
}
