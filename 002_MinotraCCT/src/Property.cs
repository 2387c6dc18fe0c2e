using System;

namespace Minotra.CCT
{
	/// <summary>
	/// Abstract base class for all provider properties events.
	/// </summary>
	/// <remarks>
	/// <para>
	/// <see cref="ICallControlProvider"/> instances generate various level
	/// of events, from provider to call and address events which are categorized by
	/// the specific types of classes for which the events are associated.
	/// </para>
	/// <para>
	/// The <see cref="Property"/> abstract base class provides central methods
	/// for comparing different property instances by value.
	/// </para>
	/// <para>
	/// Users can build their own property hierarchy as extensions to this class.
	/// For example, a complete set of user properties having a common interface
	/// might for instance be implemented by deriving a <c>UserProperty</c> class from
	/// the <c>Property</c> class and implementing properties such as
	/// <c>UserNotificationProperty</c> deriving from <c>UserProperty</c>.
	/// </para>
	/// </remarks>
	[Serializable]
	public abstract class Property
	{
		/// <summary>
		/// The class name part keeps equally named types in different families apart, e.g.
		/// AddressProperty "Forwarding" and TerminalProperty "Forwarding".
		/// </summary>
		private readonly string _propClass;
		private readonly string _propType;

		/// <summary>
		/// Neither string is checked; a null would make Equals and GetHashCode throw.
		/// </summary>
		protected Property(string propClass, string propType)
		{
			_propClass = propClass;
			_propType = propType;
		}

		/// <summary>
		/// Returns a string that represents this
		/// event and its properties.
		/// </summary>
		/// <returns>A text description of this event and its properties.</returns>
		public override string ToString()
		{
			// Only the type part is returned, so properties from different families can print the
			// same text.
			return _propType;
		}

		/// <summary>
		/// Compares two <see cref="Property"/> instances for equal values, i.e.
		/// both references are different class instances having the same string values.
		/// </summary>
		/// <param name="obj">The <c>Property</c> instance to compare.</param>
		/// <returns><B>true</B> if objects are equal in value, otherwise <B>false</B>.</returns>
		public override bool Equals(object obj)
		{
			// Same reference?
			if (ReferenceEquals(this, obj))
			{
				// The check covers the same instance before the string comparisons run.
				return true;
			}

			// Check passed object
			Property prop = obj as Property;
			if (prop == null)
			{
				return false;
			}

			// Check values
			return _propClass.Equals(prop._propClass, StringComparison.Ordinal)
				&& _propType.Equals(prop._propType, StringComparison.Ordinal);
		}

		/// <summary>
		/// Returns a hash code that is definitive for the same
		/// <see cref="Property"/> object value.
		/// </summary>
		/// <returns>
		/// A hash code appropriate to this instance, suitable for
		/// as a key to a hashtable.
		/// </returns>
		public override int GetHashCode()
		{
			// Combines the same two strings Equals compares, keeping equal instances at equal hash
			// codes.
			return _propClass.GetHashCode() ^ _propType.GetHashCode();
		}

		/// <summary>
		/// Overridden for the equality operator ==, which is used to compare
		/// property values.
		/// </summary>
		/// <param name="p1"><see cref="Property"/> instance to compare.</param>
		/// <param name="p2"><see cref="Property"/> instance to compare.</param>
		/// <returns>True if the two <see cref="Property"/> have the same values, otherwise false</returns>
		public static bool operator ==(Property p1, Property p2)
		{
			// The casts to object avoid calling this operator again, which would recurse without
			// end.
			if ((object)p1 == null && (object)p2 == null) return true;
			// A null left side with a non-null right side is unequal; a null right side is handled
			// by Equals returning false.
			if ((object)p1 == null) return false;

			return p1.Equals(p2);
		}

		/// <summary>
		/// Overridden for the inequality operator !=, which is used to compare
		/// property values.
		/// </summary>
		/// <param name="p1"><see cref="Property"/> instance to compare.</param>
		/// <param name="p2"><see cref="Property"/> instance to compare.</param>
		/// <returns>False if the two <see cref="Property"/> have the same values, otherwise true</returns>
		public static bool operator !=(Property p1, Property p2)
		{
			// Mirrors operator == with the results inverted.
			if ((object)p1 == null && (object)p2 == null) return false;
			if ((object)p1 == null) return true;

			return !p1.Equals(p2);
		}
	}
}
