/*
 * Records a resource's current state, the state it came from, a reason and whether the state ends
 * the resource's life, all as a data contract. The shorter constructors fill the missing strings
 * with empty strings, not null. ToString writes the transition compactly for traces.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Minotra.CCT.WCF
{
    [DataContract( Namespace = "Minotra.CCT.WCF")]
    public class CCTResourceState
    {
        private string _currentState;
        private string _previousState;
        private string _reason;
        private bool _terminationState;

        public CCTResourceState()
        {
        }

        public CCTResourceState(string currentState, string previousState, string reason)
        {
            _currentState = currentState;
            _previousState = previousState;
            _reason = reason;
        }

        public CCTResourceState(string currentState, string previousState)
        {
            _currentState = currentState;
            _previousState = previousState;
            // Empty rather than null, so ToString and callers see "" for a reason that was not
            // given.
            _reason = "";
        }

        public CCTResourceState(string currentState )
        {
            _currentState = currentState;
            _previousState = "";
            _reason = "";
        }

        [DataMember]
        public string CurrentState
        {
            get { return _currentState; }
            set { _currentState = value; }
        }

        [DataMember]
        public string PreviousState
        {
            get { return _previousState; }
            set { _previousState = value; }
        }

        [DataMember]
        public string Reason
        {
            get { return _reason; }
            set { _reason = value; }
        }

        [DataMember]
        public bool IsTerminationState
        {
            get { return _terminationState; }
            set { _terminationState = value; }
        }

        public override string ToString()
        {
            string state;

            // construct the string for the state transition...
            if (!string.IsNullOrEmpty( _previousState ))
                state = _previousState + "->" + _currentState;
            else
                state = _currentState;

            // A reason of "Default" is left out like an empty one; "Break" gives "Idle->Busy
            // (Break)".
            if( !string.IsNullOrEmpty( _reason ) && _reason != "Default" )
                return state + " (" + _reason + ")";
            else
                return state;
        }
    }
}
