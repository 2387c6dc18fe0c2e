/*
 * Holds an agent's ready or not-ready flag, an optional reason code and an optional detailed state
 * string as a data contract. Equals and GetHashCode compare all three fields, treating null as a
 * value of its own. ToString writes a compact summary for tracing.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;

namespace Minotra.CCT.WCF
{
    [DataContract( Namespace = "Minotra.CCT.WCF")]
    public class CCTReadyStatus
    {
        private bool _ready;
        private string _reason;
        private string _state;

        public CCTReadyStatus()
        {
        }

        public CCTReadyStatus( bool ready, string reason )
        {
            _ready = ready;
            _reason = reason;
        }

        public CCTReadyStatus( bool ready, string reason, string state )
            : this( ready, reason )
        {
            _state = state;
        }

        [DataMember]
        public bool Ready
        {
            get { return _ready; }
            set { _ready = value; }
        }

        [DataMember]
        public string ReasonCode
        {
            get { return _reason; }
            set { _reason = value; }
        }

        [DataMember]
        public string DetailedState
        {
            get { return _state; }
            set { _state = value; }
        }

        public override bool Equals( object obj )
        {
            if( Object.ReferenceEquals( this, obj ) )
                return true;

            CCTReadyStatus status = obj as CCTReadyStatus;
            if( status == null )
                return false;

            if( this._ready != status._ready )
                return false;

            // A null state matches only another null state; otherwise the strings must be equal.
            if( this._state == null ) 
            {
                if( status._state != null )
                    return false;
            }
            else if( !this._state.Equals( status._state ) )
                return false;

            // The reason follows the same null rule. When only the other reason is set, the last
            // branch compares a non-null string with null and so returns false.
            if( this._reason == null && status._reason == null )
                return true;

            if( this._reason != null )
                return this._reason.Equals( status._reason );
            else
                return status._reason.Equals( this._reason );
        }

        public override int GetHashCode()
        {
            int hash = _ready.GetHashCode();

            //order of state before reason because null reason becomes empty string
            if( _state != null )
                hash = hash ^ _state.GetHashCode();
            // A null reason hashes the same as an empty one, which keeps hashes equal for equal
            // objects even though Equals tells the two apart.
            if( _reason == null )
                return hash ^ String.Empty.GetHashCode();
            else
                return hash ^ _reason.GetHashCode();
        }

        public override string ToString()
        {
            string status = _ready ? "Ready" : "NotReady";
            StringBuilder detail = new StringBuilder();

            if( _reason != null )
                detail.AppendFormat( "Code=\"{0}\"", _reason );

            // The detail is left out when it repeats the status word. For example, ready=false,
            // reason "12" and state "Break" give "NotReady (Code=\"12\", Detail=Break)", while
            // state "NotReady" alone gives just "NotReady".
            if( _state != null && _state != status )
            {
                if( detail.Length > 0 )
                    detail.Append( ", " );

                detail.AppendFormat( "Detail={0}", _state );
            }

            if( detail.Length == 0 )
                return status;
            else
                return string.Format( System.Globalization.CultureInfo.InvariantCulture, "{0} ({1})", status, detail );
        }
    }
}
