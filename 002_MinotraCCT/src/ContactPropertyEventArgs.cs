using System;
using System.Diagnostics.CodeAnalysis;

namespace Minotra.CCT
{
	/// <summary>
	/// Represents an event that occurs when the state of some contact property has changed.
	/// </summary>
	/// <seealso cref="IContact.ContactPropertyChanged"/>
	[Serializable]
	[SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
	public class ContactPropertyEventArgs : CCTEventArgs
	{
		private readonly IAddress _address;

		private readonly IContact _contact;

		private readonly ContactProperty _property;

		//If not null, contains the current capabilities of the contact
		private readonly IContactCapabilities _capabilities;

		///<since cref="NCCT50"/>
		public ContactPropertyEventArgs(IAddress address, IContact contact, ContactProperty changedProperty,
		                                IContactCapabilities capabilities)
			: base("ContactPropertyChanged")
		{
			// Capabilities may be null; ToString and CurrentCapabilities callers must allow for
			// that.
			_address = address;
			_contact = contact;
			_property = changedProperty;
			_capabilities = capabilities;
		}

		///<since cref="NCCT50"/>
		public IContact Sender
		{
			get { return _contact; }
		}

		///<since cref="NCCT50"/>
		public IAddress Address
		{
			get { return _address; }
		}

		///<since cref="NCCT50"/>
		public ContactProperty ChangedProperty
		{
			get { return _property; }
		}

		/// <summary>
		/// Gets the updated <see cref="IContactCapabilities">set of operations</see> available with the contact. This
		/// field is set only if the property that changed was one that would affect the set of available operations,
		/// such as the <see cref="ContactProperty.State">contact state</see> or the
		/// <see cref="ContactProperty.InboundState">inbound contact state</see>.
		/// </summary>
		///<since cref="NCCT50"/>
		public IContactCapabilities CurrentCapabilities
		{
			get { return _capabilities; }
		}

		///<since cref="NCCT50"/>
		public override String ToString()
		{
			// Leaves out the Caps section when no capability set came with the event.
			if (_capabilities == null)
			{
				return String.Format("Contact {0}: Property Changed: {1}", _contact, _property);
			}
			return String.Format("Contact {0}: Property Changed: {1} Caps=[{2}]", _contact, _property, _capabilities);
		}
	}

	/// <summary>
	/// Represents an event that occurs when a new contact has entered or leaves the communication scope of the agent.
	/// </summary>
	/// <remarks>
	/// An instance of this class is delivered to the event handler set using
	/// <see cref="ISession.ContactScopeChangedEventHandler"/>.
	/// </remarks>
	/// <seealso cref="ISession.ContactScopeChangedEventHandler"/>
	[Serializable]
	[SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
	public class ContactScopeEventArgs : CCTEventArgs
	{
		private readonly ISession _session;

		private readonly IContact _contact;

		private readonly bool _entering;

		///<since cref="NCCT50"/>
		public ContactScopeEventArgs(ISession sender, IContact contact, Boolean entering)
			: base(entering ? "ContactEnteringScope" : "ContactLeavingScope")
		{
			_session = sender;
			_contact = contact;
			_entering = entering;
		}

		///<since cref="NCCT50"/>
		public ISession Session
		{
			get { return _session; }
		}

		///<since cref="NCCT50"/>
		public IContact Contact
		{
			get { return _contact; }
		}

		/// <summary>
		/// Determines whether the contact is entering the scope of the agent (<see langword="true" />), or leaving the scope
		/// (<see langword="false" />). This value negative of the <seealso cref="LeavingScope"/> value.
		/// </summary>
		/// <seealso cref="LeavingScope"/>
		/// <since cref="NCCT50"/>
		public Boolean EnteringScope
		{
			get { return _entering; }
		}

		/// <summary>
		/// Determines whether the contact is leaving the scope of the agent (<see langword="true" />), or entering the scope
		/// (<see langword="false" />). This value negative of the <seealso cref="EnteringScope"/> value.
		/// </summary>
		/// <seealso cref="EnteringScope"/>
		///<since cref="NCCT50"/>
		public Boolean LeavingScope
		{
			// Always the negation of EnteringScope, so exactly one of the two is true.
			get { return !_entering; }
		}

		///<since cref="NCCT50"/>
		public override String ToString()
		{
			if (_entering)
			{
				return String.Format("Contact {0} entering scope", _contact);
			}
			return String.Format("Contact {0} leaving scope", _contact);
		}
	}
}
