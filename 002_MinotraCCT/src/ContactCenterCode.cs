using System;
using System.Diagnostics.CodeAnalysis;
using Minotra.CCT.ProxyLayer;
using Minotra.CCT.WCF;
using WCFCode = Minotra.CCT.WCF.CCTCode;

namespace Minotra.CCT
{
	/// <summary>
	///     <para>
	///         Defines a code that represents one expected state of a contact center agent. A collection of these codes is returned
	///         from the session.
	///     </para>
	///     <para>
	///         Contact center codes are represented using their name and number (also known as a value). Both of these identifiers
	///         are composed of a non-empty string, and are case-sensitive.
	///     </para>
	///     <para>
	///         Contact center codes are returned in following order of codes category:
	///     </para>
	///     <para>
	///         - System Not Ready Reason Code<br />
	///         - User Not Ready Reason Code<br />
	///         - After Call Work Code<br />
	///         - Activity Code<br />
	///         - System Not Ready Reason Activity Code<br />
	///         - System After Call Work Activity Code <br />
	///         - User Not Ready Reason Activity Code<br />
	///         - User After Call Work Activity Code
	///     </para>
	///     <para>
	///         Within the above mentioned category you should expect to see appropriate codes ordered by their
	///         <see cref="DisplayName" /> property.
	///     </para>
	/// </summary>
	/// <remarks>
	///     You should never attempt to locally hold an instance of this class as this object is managed by the
	///     <see cref="ISession" />. In addition, as the CCT Client subscribes to changes in the set of contact center codes, the
	///     <see cref="DisplayName" /> (name) value may change at any time.
	/// </remarks>
	public class ContactCenterCode : IComparable<ContactCenterCode>
	{
		#region ctors

		/// <summary>
		/// Copies type, number and name once at construction; later changes to the server-side code
		/// object are not seen here, and the cache replaces the whole instance instead.
		/// </summary>
		internal ContactCenterCode(WCFCode code)
		{
			type = code.Type;
			number = code.Number;
			name = code.Name;
		}

		#endregion

		#region Properties

		/// <summary>
		/// The raw type value also indexes CodeManager's per-type cache array, so it must stay
		/// within that array's bounds.
		/// </summary>
		internal int ContactCenterCodeType
		{
			get { return type; }
		}

		/// <summary>
		///     Gets the value of the contact center code such as "1134". The value is always a non-empty string.
		/// </summary>
		/// <value>The value of the code.</value>
		public String Number
		{
			get { return number; }
		}

		/// <summary>
		/// Gets the name of the contact center code such as "Default". The name is always a non-empty string.
		/// </summary>
		/// <value>The user-friendly, human readable name of the code.</value>
		public String DisplayName
		{
			get { return name; }
		}


		/// <summary>
		/// Is the contact center code a system defined code that cannot be created, managed, or deleted by the user?
		/// </summary>
		/// <value><see langword="true" /> if the code is a system defined code where users cannot create, manage, or delete such code.</value>
		///<since cref="NCCT50"/>
		public Boolean IsSystemDefined
		{
			get { return CCTCodeType.IsSystemDefined(this.type); }
		}

		/// <summary>
		/// Is the contact center code a "not ready" reason code?
		/// </summary>
		/// <value><see langword="true" /> if the code contains a "not ready" reason</value>
		///<since cref="NCCT50"/>
		public Boolean IsNotReadyReasonCode
		{
			get { return CCTCodeType.IsNotReadyReasonCode(this.type); }
		}

		/// <summary>
		/// Is the contact center code a "after call work" reason code?
		/// </summary>
		/// <value><see langword="true" /> if the code contains a "after call work" reason</value>
		///<since cref="NCCT50"/>
		public Boolean IsAfterCallWorkCode
		{
			get { return CCTCodeType.IsAfterCallWorkCode(this.type); }
		}

		/// <summary>
		///  Is the contact center code an activity code? An "Activity code" is classified as a code which does not contain a reason code.
		/// </summary>
		/// <value><see langword="true" /> if the code is an activity code.</value>
		///<since cref="NCCT50"/>
		public Boolean IsActivityCode
		{
			get { return CCTCodeType.IsActivityCode(this.type); }
		}

		#endregion

		#region IComparable<ContactCenterCode> Members

		/// <summary>
		/// Determines whether the specified object is equal to the current object.
		/// </summary>
		/// <remarks>
		///     Two objects are considered equal if their <see cref="Number">values</see>, <see cref="DisplayName">names</see> and types are equal.
		/// </remarks>
		/// <param name="obj">The object to compare with the current object.</param>
		/// <returns>
		///     <see langword="true" /> if the specified object is equal to the current object; otherwise,
		///     <see langword="false" />.
		/// </returns>
		///<since cref="NCCT50"/>
		public override Boolean Equals(Object obj)
		{
			//Performance optimization - if it's our instance, just return true.
			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			// Any object that is not a ContactCenterCode, null included, compares unequal.
			ContactCenterCode otherCode = obj as ContactCenterCode;

			if (otherCode == null)
			{
				return false;
			}

			// Equality needs name, number and type to match, while GetHashCode uses only the
			// number; codes that are equal therefore always share a hash.
			return DisplayName == otherCode.DisplayName &&
			       Number == otherCode.Number &&
			       ContactCenterCodeType == otherCode.ContactCenterCodeType;
		}

		/// <summary>
		///     <para>Returns the hashcode for this object.</para>
		/// </summary>
		/// <returns>The hashcode for this object.</returns>
		///<since cref="NCCT50"/>
		public override Int32 GetHashCode()
		{
			// Hashing by number alone keeps hashes stable when the display name changes, but two
			// codes with the same number and different names collide.
			return number.GetHashCode();
		}

		/// <summary>
		///     Compares the current object to another of the same type.
		/// </summary>
		/// <remarks>
		/// Ordering is performed using culture-sensitive string comparison of the name of the code
		/// (<see cref="DisplayName"/>).
		/// </remarks>
		/// <param name="other">An object to compare to the current object.</param>
		/// <returns>
		///     <list type="bullet">
		///         <item>
		///             <description>
		///                 A value less than zero if the current object instance is less than the specified object instance.
		///             </description>
		///         </item>
		///         <item>
		///             <description>
		///                 Zero if the names of both object instances are equal.
		///             </description>
		///         </item>
		///         <item>
		///             <description>
		///                 A value greater than zero if the current object instance is greater than the specified object instance.
		///             </description>
		///         </item>
		///     </list>
		/// </returns>
		///<since cref="NCCT50"/>
		public int CompareTo(ContactCenterCode other)
		{
			// Orders by display name only, so two codes with the same name but different numbers
			// compare as zero yet are not Equal. Throws NullReferenceException when other is null.
			return String.Compare(DisplayName, other.DisplayName, StringComparison.CurrentCulture);
		}

		#endregion

		#region Operators

		///<since cref="NCCT50"/>
		public static bool operator ==(ContactCenterCode left, ContactCenterCode right)
		{
			// Checked by reference so that a null left operand does not lead to a call on null;
			// null == null is true.
			if (ReferenceEquals(left, null))
			{
				return ReferenceEquals(right, null);
			}

			return left.Equals(right);
		}

		///<since cref="NCCT50"/>
		public static bool operator !=(ContactCenterCode left, ContactCenterCode right)
		{
			return (!(left == right));
		}

		///<since cref="NCCT50"/>
		public static bool operator <(ContactCenterCode left, ContactCenterCode right)
		{
			// Throws if left is null; the ordering operators, unlike ==, are not null-tolerant.
			return left.CompareTo(right) < 0;
		}

		///<since cref="NCCT50"/>
		public static bool operator >(ContactCenterCode left, ContactCenterCode right)
		{
			return left.CompareTo(right) > 0;
		}

		#endregion

		///<since cref="NCCT50"/>
		public override String ToString()
		{
			// With no name the text is the bare number, for example "1134"; otherwise it is
			// "1134(Default)".
			if (String.IsNullOrEmpty(name))
			{
				return number;
			}

			return number + "(" + name + ")";
		}

		#region Fields

		private readonly int type;
		private readonly string number;
		private readonly string name;

		#endregion
	}
}
