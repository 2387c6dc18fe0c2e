/*
 * Keeps a resource's capabilities as a list of names and treats that list as a set. Add skips
 * names already present, Remove tolerates an unset list, and IsSet checks membership. Equality
 * ignores order, and a null list counts the same as an empty one. The operators and ToString build
 * on these rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;

namespace Minotra.CCT.WCF
{
    [DataContract( Namespace = "Minotra.CCT.WCF")]
    public class CCTResourceCapabilities
    {
        /// <summary>
        /// Stays null until the first Add; every reader here treats null as having no capabilities.
        /// </summary>
        private List<string> _capList;

        public CCTResourceCapabilities()
        {
        }

        public CCTResourceCapabilities(CCTResourceCapabilities source)
        {
            // Copies the list, so changes to the copy do not affect the source. A source with no
            // list gives a copy with no list.
            if( source._capList != null )
                _capList = new List<string>( source._capList );
        }

        [DataMember]
        public List<string> CapList
        {
            get { return _capList; }
            set { _capList = value; }
        }

        public void Add(string capName)
        {
            // The duplicate check keeps each name once, which the count comparison in Equals
            // relies on.
            if( ! IsSet( capName ) )
            {
                if( _capList == null )
                    _capList = new List<string>();

                _capList.Add( capName );
            }
        }

        public void AddRange(IEnumerable<string> caps)
        {
            foreach( string cap in caps )
                Add( cap );
        }

        public void Remove(string capName)
        {
            if( _capList != null )
                _capList.Remove( capName );
        }

        public void RemoveRange(IEnumerable<string> caps)
        {
            foreach( string cap in caps )
                Remove( cap );
        }

        public bool IsSet(string capName)
        {
            // Membership is tested with the list's default string equality, which is
            // case-sensitive.
            return _capList == null ? false : _capList.IndexOf( capName ) >= 0;
        }

        public override bool Equals(object obj)
        {
            if (obj == this)
                return true;

            CCTResourceCapabilities cap = obj as CCTResourceCapabilities;
            if (cap == null)
                return false;

            // check lengths of the list first
            int thisCount = this._capList == null ? 0 : this._capList.Count;
            int otherCount = cap._capList == null ? 0 : cap._capList.Count;
            // Equal counts plus every name of this list found in the other means both hold the
            // same names: [a, b] equals [b, a].
            if (thisCount != otherCount)
                return false;

            if (this._capList == null)
                return true;

            foreach (string str in this._capList)
                if (!cap.IsSet(str))
                    return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Built from the names in any order, as Equals compares them; a null list hashes as empty.
            int hash = 0;
            if (_capList != null)
                foreach (string str in _capList)
                    hash ^= str.GetHashCode();
            return hash;
        }

        public static bool operator ==(CCTResourceCapabilities crc1, CCTResourceCapabilities crc2)
        {
            // The casts to Object avoid calling this operator again. With only crc2 null, Equals
            // receives null and returns false.
            if ((Object)crc1 == null && (Object)crc2 == null)
                return true;
            if ((Object)crc1 == null)
                return false;
            return crc1.Equals(crc2);
        }

        public static bool operator !=(CCTResourceCapabilities crc1, CCTResourceCapabilities crc2)
        {
            if ((Object)crc1 == null && (Object)crc2 == null)
                return false;
            if ((Object)crc1 == null)
                return true;
            return !crc1.Equals(crc2);
        }

        public override string ToString()
        {
            if (_capList == null || _capList.Count == 0)
                return "<none>";
            StringBuilder b = new StringBuilder();
            foreach (string str in _capList)
            {
                if (b.Length != 0)
                    b.Append(" | ");
                b.Append(str);
            }
            return b.ToString();
        }


    }
}
