using System;

namespace Minotra.CCT
{
	/// <summary>
	/// Describes the current state of the contact center link.
	/// </summary>
	///<since cref="NCCT50"/>
	public class LinkState
	{
		#region Private members

		private readonly LinkStateCode _code;
		private readonly LinkStateReason _reason;

		#endregion

		/// <summary>
		/// Creates a new instance of the object.
		/// </summary>
		/// <param name="code">Reference to an enumeration object describing the link state.</param>
		/// <param name="reason">Reference to an enumeration object describing the link state reason, if applicable.</param>
		///<since cref="NCCT50"/>
		internal LinkState(LinkStateCode code, LinkStateReason reason)
		{
			_code = code;
			_reason = reason;
		}

		/// <summary>
		/// Creates a new instance of the object with a reason of <see cref="LinkStateReason.Default"/>.
		/// </summary>
		/// <param name="code">Reference to an enumeration object describing the link state.</param>
		///<since cref="NCCT50"/>
		internal LinkState(LinkStateCode code) : this(code, LinkStateReason.Default)
		{
		}

		/// <summary>
		/// Retrieves the link state code.
		/// </summary>
		///<since cref="NCCT50"/>
		public LinkStateCode Code
		{
			get { return _code; }
		}

		/// <summary>
		/// Retrieves the link state reason.
		/// </summary>
		///<since cref="NCCT50"/>
		public LinkStateReason Reason
		{
			get{ return _reason;}
		}

		/// <summary>
		/// Returns a string representation of the link state, such as: <c>Degraded(IdleAudit)</c>.
		/// </summary>
		/// <returns>A string representation of the link state.</returns>
		///<since cref="NCCT50"/>
		public override String ToString()
		{
			// The Default reason is left out, giving "Degraded" instead of "Degraded(Default)".
			return (this.Reason == LinkStateReason.Default) ? this.Code.ToString() : String.Format("{0}({1})", Code, this.Reason);
		}

		#region Equals and hashcode methods

		/// <summary>
		/// Determines whether the specified object is equal to the current object.
		/// </summary>
		/// <param name="obj">The object to compare with the current object.</param>
		/// <returns>
		///     <see langword="true" /> if the specified object is equal to the current object; otherwise,
		///     <see langword="false" />.
		/// </returns>
		///<since cref="NCCT50"/>
		public override Boolean Equals(Object obj)
		{
			// Uses == on object, which is a reference comparison and works only for the same
			// instance.
			if (obj == this)
			{
				return true;
			}

			LinkState other = obj as LinkState;

			if (other == null)
			{
				return false;
			}

			return (this.Code == other.Code) && (this.Reason == other.Reason);
		}

		///<since cref="NCCT50"/>
		public override Int32 GetHashCode()
		{
			// XOR of the two enum hashes, so equal code and reason pairs always produce equal
			// hashes.
			return this.Code.GetHashCode() ^ this.Reason.GetHashCode();
		}
		#endregion
	}
}
