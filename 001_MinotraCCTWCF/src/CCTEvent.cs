/*
 * Describes one change to a resource, sent as a data contract: which resource changed, what
 * changed, its new value, its new capabilities, and any related resources. Two reserved property
 * names, "_State" and "_Signal", mark state changes and named signals. Other names are ordinary
 * property changes. The constructors set up each kind, and EventType and ToString branch on the
 * property name to name and format the event. Each constructor stores a copy of the resource
 * description it is given.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Minotra.CCT.WCF
{
    [DataContract( Namespace = "Minotra.CCT.WCF" )]
    public class CCTEvent
    {
        /// <summary>
        /// Reserved property names start with an underscore, which keeps them apart from ordinary
        /// property names.
        /// </summary>
        public const string SpecialPropertyNameLeadin = "_";
        public const string StatePropertyName = "_State";
        public const string SignalPropertyName = "_Signal";

        private CCTResourceDescription _resource;
        private string _propertyName;
        private object _newValue;
        private CCTResourceCapabilities _newCapabilities;
        private List<CCTResourceDescription> _related;
        /// <summary>
        /// Not set by any constructor; it stays 0 until a caller assigns it through Sequence.
        /// </summary>
        private long _sequence;
        /// <summary>
        /// Text used only by ToString in place of the new value; it has no DataMember, so it is not
        /// serialized.
        /// </summary>
        private string _newValueTraceString;

        public CCTEvent()
        {
        }

        public CCTEvent( CCTResourceDescription resource, string propertyName, CCTResourceCapabilities newCapabilities )
        {
            // Copies the description through its copy constructor, so later changes to the
            // caller's object do not show up in this event.
            _resource = new CCTResourceDescription( resource );
            _propertyName = propertyName;
            _newCapabilities = newCapabilities;
        }

        public CCTEvent( CCTResourceDescription resource, string propertyName, CCTResourceCapabilities newCapabilities, object newValue, string newValueForTracing )
        {
            _resource = new CCTResourceDescription( resource );
            _propertyName = propertyName;
            _newCapabilities = newCapabilities;
            _newValue = newValue;
            _newValueTraceString = newValueForTracing;
        }

        /// <summary>
        /// Builds a state-change event: the property name becomes "_State" and the new value holds
        /// the CCTResourceState.
        /// </summary>
        public CCTEvent( CCTResourceDescription resource, CCTResourceCapabilities newCapabilities, CCTResourceState newState )
        {
            _resource = new CCTResourceDescription( resource );
            _propertyName = StatePropertyName;
            _newCapabilities = newCapabilities;
            _newValue = newState;
        }

        /// <summary>
        /// Builds a signal event: the property name becomes "_Signal" and the signal name is stored
        /// as the new value.
        /// </summary>
        public CCTEvent( CCTResourceDescription resource, CCTResourceCapabilities newCapabilities, string signalName )
        {
            _resource = new CCTResourceDescription( resource );
            _propertyName = SignalPropertyName;
            _newCapabilities = newCapabilities;
            _newValue = signalName;
        }

        [DataMember]
        public long Sequence
        {
            get { return _sequence; }
            set { _sequence = value; }
        }

        [DataMember]
        public CCTResourceDescription Resource
        {
            get { return _resource; }
            set { _resource = value; }
        }

        [DataMember]
        public string PropertyName
        {
            get { return _propertyName; }
            set { _propertyName = value; }
        }

        [DataMember]
        public object NewValue
        {
            get { return _newValue; }
            set { _newValue = value; }
        }

        [DataMember]
        public CCTResourceCapabilities NewCapabilities
        {
            get { return _newCapabilities; }
            set { _newCapabilities = value; }
        }

        [DataMember]
        public List<CCTResourceDescription> RelatedResources
        {
            get { return _related; }
            set { _related = value; }
        }

        /// <summary>
        /// Creates the list on first use, so RelatedResources stays null on an event that never had
        /// a related resource added.
        /// </summary>
        public void AddRelatedResource(CCTResourceDescription resource)
        {
            if (_related == null)
                _related = new List<CCTResourceDescription>();

            _related.Add(resource);
        }

        public String NewValueTraceString
        {
            get { return _newValueTraceString; }
            set { _newValueTraceString = value; }
        }

        public string EventType
        {
            get
            {
                // For a state change, the name is the resource type with the state-changed suffix
                // appended. For a signal, the name is the signal name itself. Any other property
                // gives the type with the property-changed suffix.
                if( _propertyName == StatePropertyName )
                    return this.Resource.Type + CCTEventNames.StateChangedEventNameSuffix;
                else if( _propertyName == SignalPropertyName )
                    return (_newValue as string);
                    
                return this.Resource.Type + CCTEventNames.PropertyChangedEventNameSuffix;
            }
        }
        
        public override string ToString()
        {
            if( this._propertyName == StatePropertyName )
            {
                // The cast gives null if the value is not a CCTResourceState, and the format then
                // prints an empty field rather than failing.
                CCTResourceState state = this._newValue as CCTResourceState;
                if( this._newCapabilities != null )
                    return string.Format( System.Globalization.CultureInfo.InvariantCulture, "{0} ({1}): {2}, Perms={3}, Caps=[{4}]", _resource, _resource.ID, state, _resource.Permissions, _newCapabilities );
                else
                    return string.Format( System.Globalization.CultureInfo.InvariantCulture, "{0} ({1}): {2}, Perms={3}", _resource, _resource.ID, state, _resource.Permissions );
            }
            else if( this._propertyName == SignalPropertyName )
            {
                string signal = this._newValue as string;
                // Signal events print as "signal: resource", for example "Ringing: AgentUser
                // 1001".
                return string.Format( System.Globalization.CultureInfo.InvariantCulture, "{0}: {1}", signal, _resource );
            }
            else
            {
                // The trace string takes priority over NewValue.ToString(). When both are null,
                // the "=value" part is left out.
                string value = NewValueTraceString;

                if( value == null && this._newValue != null )
                    value = this._newValue.ToString();

                if( value == null )
                {
                    if( this._newCapabilities != null )
                        return string.Format( System.Globalization.CultureInfo.InvariantCulture, "{0}PropertyChanged: {1}, Caps=[{2}]", _resource.Type, _propertyName, _newCapabilities );
                    else
                        return string.Format( System.Globalization.CultureInfo.InvariantCulture, "{0}PropertyChanged: {1}", _resource.Type, _propertyName );
                }
                else
                {
                    if( this._newCapabilities != null )
                        return string.Format( System.Globalization.CultureInfo.InvariantCulture, "{0}PropertyChanged: {1}={2}, Caps=[{3}]", _resource.Type, _propertyName, value, _newCapabilities );
                    else
                        return string.Format( System.Globalization.CultureInfo.InvariantCulture, "{0}PropertyChanged: {1}={2}", _resource.Type, _propertyName, value );
                }
            }
        }
    }
}
