/*
 * Models one contact-center code as a type number from CCTCodeType, a code number and an optional
 * name, and carries it as a data contract. Equality looks at all three values, while ordering and
 * hashing use only the number. The overloaded operators route through Equals and Compare, and
 * ToString uses CCTCodeType.GetTypeName to label the type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Minotra.CCT.WCF
{
    /// <summary>
    /// The class derives from Comparer&lt;CCTCode&gt;, so an instance can be handed wherever an
    /// IComparer&lt;CCTCode&gt; is expected, for example to sort a list by number.
    /// </summary>
    [DataContract( Namespace = "Minotra.CCT.WCF")]
    public class CCTCode : Comparer<CCTCode>
    {
        /// <summary>
        /// Holds one of the CCTCodeType constants; nothing here checks that the value is in range.
        /// </summary>
        private int type;
        private string number;
        private string name;

        public CCTCode()
        {
        
        }

        public CCTCode( int type, string number, string name )
        {
            this.type = type;
            this.number = number;
            this.name = name;
        }

        public CCTCode(int type, string number)
            : this(type,number,null)
        {
        
        }

        [DataMember]
        public int Type
        {
            get{ return this.type;}
            set{this.type=value;}
        }

        [DataMember]
        public string Number
        {
            get { return number; }
            set { number = value; }
        }


        [DataMember]
        public string Name
        {
            // A null name reads back as an empty string, so Equals treats codes with a null name
            // and an empty name as equal.
            get { return name != null ? name : string.Empty; }
            set { name = value; }
        }

        /// <summary>
        /// Gives the same answer as CCTCodeType.IsSystemDefined for this code's Type: types 1, 3
        /// and 5 are system defined.
        /// </summary>
        public bool IsSystemDefined
        {
            get
            {
                switch (Type)
                {
                    case CCTCodeType.ActivitySystem:
                    case CCTCodeType.NotReadyReasonSystem:
                    case CCTCodeType.AfterCallWorkSystem:
                        return true;

                    default:
                        return false;
                }
            }
        }

        public override bool Equals(object obj)
        {
            if( Object.ReferenceEquals( this, obj ) )
                return true;

            var code = obj as CCTCode;
            // All three values must match, so the same number under two different types gives two
            // distinct codes.
            return code == null ? false : (this.Name == code.Name
                && this.Number == code.Number
                && this.Type == code.Type);
        }

        public override int GetHashCode()
        {
            // Only the number feeds the hash, which stays consistent with Equals because equal
            // codes share a number.
            return number.GetHashCode();
        }

        public override int Compare(CCTCode x, CCTCode y)
        {
            // The comparison is ordinal and ignores case, so "a10" sorts before "A2": the letters
            // match, and then '1' is lower than '2'.
            return string.Compare(x.Number, y.number, StringComparison.OrdinalIgnoreCase);
        }

        // operators
        public static bool operator ==(CCTCode left, CCTCode right)
        {
            // Handles a null left operand here, because calling Equals on it would throw; two
            // nulls count as equal.
            if (Object.ReferenceEquals(left, null))
            {
                return Object.ReferenceEquals(right, null);
            }

            return left.Equals(right);
        }

        public static bool operator !=(CCTCode left, CCTCode right)
        {
            return !(left == right);
        }

        public static bool operator <(CCTCode left, CCTCode right)
        {
            // The comparison goes through Compare, so < and > order codes by number only, while ==
            // also checks type and name.
            return left.Compare(left, right) < 0;
        }

        public static bool operator >(CCTCode left, CCTCode right)
        {
            return left.Compare(left, right) > 0;
        }

        public override string ToString()
        {
            // For example, type 3 with number "12" and no name gives "12(Sys-NRRC)", and type 4
            // with name "Wrap" gives "4711(ACW,\"Wrap\")".
            if( string.IsNullOrEmpty( this.name ) )
                return this.number + "(" + CCTCodeType.GetTypeName( type ) +")";
            else
                return this.number + "(" + CCTCodeType.GetTypeName( type ) +",\"" + this.name + "\")";
        }
    }
}
