using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Threading;

using Minotra.CCT.WCF;

namespace Minotra.CCT
{
	/// <summary>
	/// Base class for all CCT defined event classes.
	/// </summary>
	[Serializable]
    public abstract class CCTEventArgs : EventArgs
    {
	    private string _eventType;
        private long _sequence = 0;

        /// <summary>
        /// Constructor required for CCTEventArgs and derived classes. 
        /// </summary>
        protected CCTEventArgs(string eventType)
        {
            _eventType = eventType;
        }

        /// <summary>
        /// Event sequence number.  This number is guaranteed to be unique.
        /// </summary>
        public long Sequence
        {
            get { return _sequence; }
            // The sequence starts at 0 and is assigned after construction by whoever dispatches
            // the event.
            set { _sequence = value; }
        }

        /// <summary>
        /// The event type, as used in the event tracing.
        /// </summary>
        internal string EventType
        {
            get { return _eventType; }
        }
    }

    #region Address Events
	/// <summary>
	/// The event argument for the AddressPropertyChanged event.
	/// </summary>
	[Serializable]
	public class AddressPropertyEventArgs : CCTEventArgs 
	{	
		private readonly IAddress _address;
        private readonly AddressProperty _property;
        private readonly IAddressCapabilities _capabilities;

		/// <summary>
		/// Initializes a new instance of the AddressPropertyEventArgs class.
		/// </summary>
		/// <param name="address">The IAddress object for the event.</param>
        /// <param name="changedProperty">Specifies the property which has been changed.</param>
        /// <param name="capabilities">The capabilities of the address after the change occurred.</param>
        public AddressPropertyEventArgs(IAddress address, AddressProperty changedProperty, IAddressCapabilities capabilities) : base("AddressPropertyChanged")
		{
			_address     = address;
            _property    = changedProperty;
            _capabilities = capabilities;
		}
		
		/// <summary>
		/// The IAddress instance for this event.
		/// </summary>
		public IAddress Sender 
		{
			get { return _address; }
		}

        /// <summary>
        /// Specifies which property has been changed.
        /// </summary>
        public AddressProperty ChangedProperty
        {
            get { return _property; }
        }

        /// <summary>
        /// The capabilities of the address after the change occurred.
        /// </summary>
        public IAddressCapabilities CurrentCapabilities
        {
            get { return _capabilities; }
        }

        /// <summary>
        /// String representation of this event.
        /// </summary>
        public override string ToString()
        {
            if (_capabilities == null)
            {
                return String.Format("Address {0}: Property Changed: {1}", _address, _property);
            }
            else
            {
                return String.Format("Address {0}: Property Changed: {1} Caps=[{2}]", _address, _property, _capabilities);
            }
        }
	}
      
	/// <summary>
	/// The event argument for the AddressStateChanged event.
	/// </summary>
    [Serializable]
    public class AddressStateEventArgs : CCTEventArgs
	{	
		private readonly IAddress _address;
        private readonly string _name;
		private readonly ResourceState _newState;
		private readonly ResourceState _prevState;
		private readonly Reason _reason;
        private readonly IAddressCapabilities _capabilities;
        private readonly AccessPermissions _newPerms;
		
		/// <summary>
		/// Initializes a new instance of the AddressStateEventArgs class.
		/// </summary>
		/// <param name="address">The IAddress object for the event.</param>
        /// <param name="newState">The new state of the ICTIAddress object.</param>
        /// <param name="prevState">The previous state of the ICTIAddress object.</param>
        /// <param name="reason">The reason for the state change.</param>
        /// <param name="capabilities">The capabilities of the address after the change occurred.</param>
        /// <param name="newPerms">The permissions of the address after the change occurred.</param>
        public AddressStateEventArgs(IAddress address, ResourceState newState, ResourceState prevState, Reason reason, IAddressCapabilities capabilities, AccessPermissions newPerms) : base("AddressStateChanged")
		{
			_address   = address;
            // The name is captured when the event is built, so AddressName and ToString show the
            // name at event time even if the address is renamed later; a null address throws here.
            _name      = address.Name;
			_newState  = newState;
			_prevState = prevState;
			_reason    = reason;
            _capabilities = capabilities;
            _newPerms = newPerms;
		}
		
		/// <summary>
		/// Event source.
		/// </summary>
		public IAddress Address 
		{
			get { return _address; }
		}
		
		/// <summary>
		/// Name of the event source.
		/// </summary>
        public string AddressName
		{
            get { return _name; }
		}
		
		/// <summary>
		/// The new state of the address.
		/// </summary>
		public ResourceState NewState
		{
			get { return _newState; }
		}

		/// <summary>
		/// The previous state of the address.
		/// </summary>
		public ResourceState PreviousState
		{
			get { return _prevState; }
		}
		
		/// <summary>
		/// The reason for the status change.
		/// </summary>
		public Reason Reason
		{
			get { return _reason; }
        }

        /// <summary>
        /// The capabilities of the address after the change occurred.
        /// </summary>
        public IAddressCapabilities CurrentCapabilities
        {
            get { return _capabilities; }
        }

        /// <summary>
        /// The permissions of the address after the change occurred.
        /// </summary>
        public AccessPermissions NewPermissions
        {
            get { return _newPerms; }
        }

        /// <summary>
        /// String representation of this event.
        /// </summary>
        public override string ToString()
        {
            string str = String.Format("Address {0}: {1}-->{2}", _name, _prevState, _newState);
            // The reason is shown only when it carries information; Default is omitted from the
            // text.
            if (_reason != Reason.Default)
            {
                str += " (" + _reason.ToString() + ")";
            }

            str += ", Perms=" + _newPerms.ToString();

            if (_capabilities != null)
            {
                str += ", Caps=[" + _capabilities.ToString() + "]";
            }

            return str;
        }
    }
    #endregion
    #region Connection Events
    /// <summary>
    /// The event argument for the ConnectionPropertyChanged event.
	/// </summary>
    [Serializable]
    public class ConnectionPropertyEventArgs : CCTEventArgs
    {
        private readonly IAddress _address;
        private readonly IConnection _connection;
        private readonly ConnectionProperty _property;
        private readonly IConnectionCapabilities _capabilities;

		/// <summary>
        /// Initializes a new instance of the ConnectionPropertyEventArgs class.
		/// </summary>
        /// <param name="address">The address where this connection originates.</param>
        /// <param name="connection">The IConnection for the event.</param>
        /// <param name="changedProperty">Specifies the property which has been changed.</param>
        /// <param name="capabilities">The capabilities of the connection after the change occurred.</param>
        public ConnectionPropertyEventArgs(IAddress address, IConnection connection, ConnectionProperty changedProperty, IConnectionCapabilities capabilities) : base("ConnectionPropertyChanged")
		{
            _address      = address;
			_connection   = connection;
            _property     = changedProperty;
            _capabilities = capabilities;
		}
		
		/// <summary>
        /// The IConnection instance for this event.
		/// </summary>
        public IConnection Sender
		{
            get { return _connection; }
		}

        /// <summary>
        /// The originating IAddress for this connection.
        /// </summary>
        public IAddress Address
        {
            get { return _address; }
        }
		
		/// <summary>
        /// Specifies which property has been changed.
        /// </summary>
        public ConnectionProperty ChangedProperty
		{
            get { return _property; }
		}

        /// <summary>
        /// The capabilities of the connection after the change occurred.
        /// </summary>
        public IConnectionCapabilities CurrentCapabilities
        {
            get { return _capabilities; }
        }

        /// <summary>
        /// String representation of this event.
        /// </summary>
        public override string ToString()
        {
            if (_capabilities == null)
            {
                return String.Format("Connection {0}: Property Changed: {1}", _connection, _property);
            }
            else
            {
                return String.Format("Connection {0}: Property Changed: {1} Caps=[{2}]", _connection, _property, _capabilities);
            }
        }
    }

    /// <summary>
    /// The event argument for the ConnectionStateChanged event.
    /// </summary>
	[Serializable]
	public class ConnectionStateEventArgs : CCTEventArgs
	{ 
        private readonly IAddress _sender;
		private readonly IConnection _connection;
        private readonly IAddress _address;
        private readonly IContact _contact;
		private readonly ConnectionState  _newState;
		private readonly ConnectionState  _prevState;
		private readonly Reason _reason;
        private readonly bool _remote;
        private readonly IConnectionCapabilities _capabilities;

        /// <summary>
        /// Initializes a new instance of the ConnectionStateEventArgs class for an ordinary event.
        /// </summary>
        /// <param name="sender">The IAddress object which dispatched the event.</param>
        /// <param name="connection">The IConnection object for the event.</param>
        /// <param name="newState">The new state of the connection.</param>
        /// <param name="prevState">The previous state of the connection.</param>
        /// <param name="reason">The reason for the state change.</param>
        /// <param name="contact">The contact associated with this state change.</param>
        /// <param name="capabilities">The capabilities of the connection after the change occurred.</param>
        public ConnectionStateEventArgs(IAddress sender, IConnection connection, ConnectionState newState, ConnectionState prevState, Reason reason, IContact contact, IConnectionCapabilities capabilities) : base("ConnectionStateChanged")
		{
            _sender      = sender;
			_connection  = connection;
			_newState    = newState;
			_prevState   = prevState;
            _reason      = reason;
            // For an ordinary event the associated address is the sender itself; the remote
            // constructor stores the remote party instead.
            _address     = sender;
            _contact = contact;
            _capabilities = capabilities;
		}

        /// <summary>
        /// Initializes a new instance of the ConnectionStateEventArgs class for a remote connection event.
        /// </summary>
        /// <param name="sender">The IAddress object which dispatched the event.</param>
        /// <param name="connection">The IConnection object for the event.</param>
        /// <param name="newState">The new state of the connection.</param>
        /// <param name="prevState">The previous state of the connection.</param>
        /// <param name="reason">The reason for the state change.</param>
        /// <param name="contact">The contact associated with this state change.</param>
        /// <param name="remoteAddress">The IAddress object for the remote party of the remote connection.</param>
        public ConnectionStateEventArgs(IAddress sender, IConnection connection, ConnectionState newState, ConnectionState prevState, Reason reason, IContact contact, IAddress remoteAddress) : base("RemoteConnectionStateChanged")
        {
            _sender      = sender;
            _connection  = connection;
            _newState    = newState;
            _prevState   = prevState;
            _reason      = reason;
            _address     = remoteAddress;
            _contact = contact;
            // Remote events have no capabilities, so CurrentCapabilities stays null and the remote
            // form of ToString prints the sending address rather than the remote one.
            _remote      = true;
        }
		
		/// <summary>
		/// IAddress object that dispatched this event.
		/// </summary>
        public IAddress Sender
		{
            get { return _sender; }
		}

		/// <summary>
        /// IConnection object for this event.
		/// </summary>
        public IConnection Connection
		{
            get { return _connection; }
		}
		
		/// <summary>
		/// The new state of the connection.
		/// </summary>
		public ConnectionState NewState
        {
            get { return _newState; }
		}
		
		/// <summary>
		/// The previous state of the connection.
		/// </summary>
		public ConnectionState PreviousState
		{
			get { return _prevState; }
		}
		
		/// <summary>
		/// The reason for the status change.
		/// </summary>
		public Reason Reason
		{
			get { return _reason; }
        }

        /// <summary>
        /// Will be true if this event is occurring on a remote end of a directed connection.
        /// </summary>
        public bool IsRemote
        {
            get { return _remote; }
        }

        /// <summary>
        /// Contact associated with this event.
        /// </summary>
        public IContact Contact
        {
            get { return _contact; }
        }

        /// <summary>
        /// Address associated with this event.
        /// </summary>
        public IAddress Address
        {
            get { return _address; }
        }

        /// <summary>
        /// The capabilities of the connection after the change occurred.
        /// </summary>
        public IConnectionCapabilities CurrentCapabilities
        {
            get { return _capabilities; }
        }

        /// <summary>
        /// String representation of this event.
        /// </summary>
        public override string ToString()
        {
            string str;
            if (_remote)
            {
                // The remote text names the dispatching address, not the remote party stored in
                // Address.
                str = String.Format("Remote Connection {0} to address {1}: {2}-->{3}", _connection, _sender, _prevState, _newState);
            }
            else
            {
                str = String.Format("Connection {0}: {1}-->{2}", _connection, _prevState, _newState);
            }

            if (_reason != Reason.Default)
            {
                str = String.Format("{0}, Reason: {1}", str, _reason);
            }

            if (_capabilities != null)
            {
                str = String.Format("{0}, Caps=[{1}]", str, _capabilities);
            }

            return str;
        }
    }
    #endregion

    /// <summary>
    /// An arbitrary packet of data that can be included with a contact, connection, or address object.
    /// The key-value pairs format is the preferred method for storing data.
    /// </summary>
    [Serializable]
    public class AttachedData
    {
        /// <summary>
        /// The maximum length of any kind of attached data.
        /// </summary>
        public const int MaximumSize = 8192;

        private AttachedDataFormat _format;
        private string _strdata;
        private byte[] _bindata;
        private System.Collections.Generic.Dictionary<String, String> _kvpdata;
        private String _xmlData;

        /// <summary>
        /// Creates a new AttachedData instance.
        /// </summary>
        public AttachedData()
        {
            _format = AttachedDataFormat.KVP;
            _kvpdata = new System.Collections.Generic.Dictionary<String, String>();
        }

        /// <summary>
        /// Creates a new AttachedData instance, forcing the specified AttachedDataFormat.
        /// </summary>
        /// <param name="format">The desired format.</param>
        /// <exception cref="ArgumentException">The format is not one of the AttachedDataFormat values.</exception>
        public AttachedData(AttachedDataFormat format)
        {
            // An undefined numeric value cast to AttachedDataFormat is rejected here, so the
            // switch below only sees named formats.
            if (!Enum.IsDefined(typeof(AttachedDataFormat), format))
            {
                throw new ArgumentException("Invalid AttachedDataFormat value.", "format");
            }

            _format = format;
            switch (_format)
            {
                case AttachedDataFormat.Str:
                    _strdata = "";
                    break;
                case AttachedDataFormat.Bin:
                    _bindata = new byte[0];
                    break;
                default:
                    _kvpdata = new System.Collections.Generic.Dictionary<String, String>();
                    break;
            }
        }

        /// <summary>
        /// Creates a new AttachedData instance from serialized string data.  The data may be
        /// a previously-serialized representation from the AttachedData.XMLData property.
        /// If the string is not a valid serialized format, the data is assumed to be a
        /// string-type object.
        /// </summary>
        /// <param name="data">The serialized data.</param>
        /// <exception cref="ArgumentNullException">No data was specified.</exception>
        public AttachedData(string data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            try
            {
                XmlDocument xmldoc = new XmlDocument();
                // Clearing the resolver stops external entities or DTDs from being fetched while
                // parsing caller-supplied text.
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(data);

                XmlElement root = xmldoc.DocumentElement;
                // Only a root named "CallData" is treated as serialized AttachedData; any other
                // well-formed XML is kept verbatim as string data.
                if (root != null && root.Name == "CallData")
                {
                    // Parsing the format ignores case. A missing or unknown format attribute makes
                    // Enum.Parse throw ArgumentException, and the data is kept as a string below.
                    _format = (AttachedDataFormat)Enum.Parse(typeof(AttachedDataFormat), root.GetAttribute("format"), true);

                    switch (_format)
                    {
                        case AttachedDataFormat.Str:
                            _strdata = root.InnerText;
                            break;

                        case AttachedDataFormat.Bin:
                            // Invalid base64 throws FormatException; the data is then kept as a
                            // string below.
                            _bindata = Convert.FromBase64String(root.InnerText);
                            break;

                        case AttachedDataFormat.KVP:
                            _kvpdata = new System.Collections.Generic.Dictionary<String, String>();
                            // Each child element's "key" attribute and text become one pair; a
                            // later duplicate key overwrites an earlier one through the indexer.
                            foreach (XmlElement el in root)
                            {
                                this[el.GetAttribute("key")] = el.InnerText;
                            }
                            break;
                    }
                }
                else
                {
                    _format = AttachedDataFormat.Str;
                    _strdata = data;
                }
            }
            catch (InvalidCastException)
            {
                _format = AttachedDataFormat.Str;
                _strdata = data;
            }
            catch (XmlException)
            {
                _format = AttachedDataFormat.Str;
                _strdata = data;
            }
            catch (ArgumentException)
            {
                _format = AttachedDataFormat.Str;
                _strdata = data;
            }
            catch (FormatException)
            {
                _format = AttachedDataFormat.Str;
                _strdata = data;
            }
        }

        /// <summary>
        /// Creates a new AttachedData instance from binary data.
        /// </summary>
        public AttachedData(byte[] binarydata)
        {
            _format = AttachedDataFormat.Bin;
            _bindata = binarydata;
        }

        /// <summary>
        /// Creates a new AttachedData instance from a string containing key-value pairs.
        /// </summary>
        /// <param name="kvpdata">The key-value pairs.</param>
        public AttachedData(System.Collections.Generic.Dictionary<String, String> kvpdata)
        {
            _format = AttachedDataFormat.KVP;
            _kvpdata = kvpdata;
        }

        /// <summary>
        /// Gets or sets the format of the data.  Note that changing this will destroy the current data.
        /// </summary>
        /// <exception cref="ArgumentException">The format is not an AttachedDataFormat value</exception>
        public AttachedDataFormat Format
        {
            set
            {
                if (!Enum.IsDefined(typeof(AttachedDataFormat), value))
                {
                    throw new ArgumentException("Invalid AttachedDataFormat value.");
                }

                // Switching to a different format discards all data and cached XML; setting the
                // same format leaves the data untouched.
                if (value != _format)
                {
                    _xmlData = null;
                    _format = value;
                    switch (_format)
                    {
                        case AttachedDataFormat.Str:
                            _strdata = "";
                            _bindata = null;
                            _kvpdata = null;
                            break;
                        case AttachedDataFormat.Bin:
                            _bindata = new byte[0];
                            _strdata = null;
                            _kvpdata = null;
                            break;
                        default:
                            _kvpdata = new System.Collections.Generic.Dictionary<String, String>();
                            _strdata = null;
                            _bindata = null;
                            break;
                    }
                }
            }
            get => _format;
        }

        /// <summary>
        /// Gets or sets the value associated with the specified key
        /// </summary>
        /// <exception cref="ArgumentNullException">No key was specified, the value is null, or the key was not previously added to the collection.</exception>
        /// <exception cref="InvalidOperationException">The Format property of this object is not set to KVP.</exception>
        public string this[string key]
        {
            get
            {
                if (_format != AttachedDataFormat.KVP)
                {
                    throw new InvalidOperationException("The indexer property can only be used when the Format property is set to \"KVP\".");
                }

                if (key == null)
                {
                    throw new ArgumentNullException("key", "The index key cannot be null.");
                }

                return _kvpdata[key];
            }
            set
            {
                if (_format != AttachedDataFormat.KVP)
                {
                    throw new InvalidOperationException("The indexer property can only be used when the Format property is set to \"KVP\".");
                }

                if (key == null)
                {
                    throw new ArgumentNullException("key", "The index key cannot be null.");
                }

                if (value == null)
                {
                    throw new ArgumentNullException("value", "The value associated with a key cannot be null.");
                }

                // The cached XML is cleared on every change so XMLData is rebuilt on next read.
                // Changes made directly to a dictionary passed to the constructor, or to a byte
                // array read from BinaryData, bypass this and leave the cache stale.
                _xmlData = null;
                _kvpdata[key] = value;
            }
        }

        /// <summary>
        /// Accesses the data as a string.  Setting this property converts the object to the string format.
        /// </summary>
        /// <exception cref="ArgumentNullException">The specified value for this property is null.</exception>
        /// <exception cref="InvalidOperationException">The Format property of this object is not set to Str.</exception>
        public string StringData
        {
            get
            {
                if (_format != AttachedDataFormat.Str)
                {
                    throw new InvalidOperationException("The StringData property should only be used when the Format property is set to \"Str\".");
                }
                return _strdata;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "The StringData property cannot be set to null.");
                }

                _xmlData = null;
                _format = AttachedDataFormat.Str;
                _strdata = value;
                _bindata = null;
                _kvpdata = null;
            }
        }
        /// <summary>
        /// Gets or sets the binary data.  Setting this property converts the object to the binary format.
        /// </summary>
        /// <exception cref="ArgumentNullException">The specified value for this property is null.</exception>
        /// <exception cref="InvalidOperationException">The Format property of this object is not set to Bin.</exception>
        public byte[] BinaryData
        {
            get
            {
                if (_format != AttachedDataFormat.Bin)
                {
                    throw new InvalidOperationException("The BinaryData property should only be used when the Format property is set to \"Bin\".");
                }
                return _bindata;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "The BinaryData property cannot be set to null.");
                }

                _xmlData = null;
                _format = AttachedDataFormat.Bin;
                _strdata = null;
                _bindata = value;
                _kvpdata = null;
            }
        }

        /// <summary>
        /// Provides an IDictionaryEnumerator for enumerating a set of key-value pairs.
        /// </summary>
        /// <exception cref="InvalidOperationException">The Format property of this object is not set to KVP.</exception>
        public System.Collections.IDictionaryEnumerator KeyValuePairs
        {
            get
            {
                if (_format != AttachedDataFormat.KVP)
                {
                    throw new InvalidOperationException("The KeyValuePairs property should only be used when the Format property is set to \"KVP\".");
                }
                return _kvpdata.GetEnumerator();
            }
        }

        /// <summary>
        /// Returns an XML serialization of the object.
        /// </summary>
        public string XMLData
        {
            get
            {

                // The serialization is built once and cached until a setter clears it; GetHashCode
                // and ToString reuse it.
                if (_xmlData == null)
                {
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.LoadXml("<CallData></CallData>");
                    XmlElement root = xmldoc.DocumentElement;
                    if (root != null)
                    {
                        root.SetAttribute("format", _format.ToString());

                        switch (_format)
                        {
                            case AttachedDataFormat.Str:
                                if (_strdata != null)
                                    root.InnerText = _strdata;
                                break;

                            case AttachedDataFormat.Bin:
                                if (_bindata != null)
                                    root.InnerText = Convert.ToBase64String(_bindata);
                                break;

                            case AttachedDataFormat.KVP:
                                if (_kvpdata != null)
                                {
                                    System.Collections.IDictionaryEnumerator e = _kvpdata.GetEnumerator();
                                    while (e.MoveNext())
                                    {
                                        XmlElement el = xmldoc.CreateElement("KV");
                                        // Keys and values are cast from the enumerator, matching
                                        // the string dictionary; the XML round-trips through the
                                        // string constructor.
                                        el.SetAttribute("key", (string)(e.Key));
                                        el.InnerText = (string)(e.Value);
                                        root.AppendChild(el);
                                    }
                                }
                                break;
                        }
                    }

                    _xmlData = xmldoc.InnerXml;
                }

                return _xmlData;
            }
        }

        private static Minotra.CCT.WCF.SensitiveStringTraceSwitch AttachedDataTraceSwitch
            = new Minotra.CCT.WCF.SensitiveStringTraceSwitch("AttachedDataTrace", "Controls how much of the attached data contents are displayed in trace logs.");

        /// <summary>
        /// Determines the level of data from this AttachedData object that is copied to trace logs.
        /// </summary>
        public static int TraceLevel
        {
            get { return AttachedDataTraceSwitch.Level; }
            set { AttachedDataTraceSwitch.Level = value; }
        }

        /// <summary>
        /// Converts this instance to its equivalent string representation.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("[");

            switch (Format)
            {
                case AttachedDataFormat.Bin:
                    sb.Append("Binary: ");
                    if (_bindata == null)
                    {
                        sb.Append("<null>");
                    }
                    else
                    {
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "Length={0}", _bindata.Length);
                    }
                    break;
                case AttachedDataFormat.Str:
                    sb.Append("String: ");
                    if (_strdata == null)
                    {
                        sb.Append("<null>");
                    }
                    else
                    {
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "Length={0}", _strdata.Length);
                    }
                    break;
                case AttachedDataFormat.KVP:
                    sb.Append("KVP: ");
                    if (_kvpdata == null)
                    {
                        sb.Append("<null>");
                    }
                    else
                    {
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "Pairs={0}", _kvpdata.Count);
                    }
                    break;
                default:
                    sb.Append("Unknown");
                    break;
            }

            string xml = XMLData;
            if (xml != null)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, ", XML Length={0}", xml.Length);

                // Contents appear in the trace only when TraceLevel is non-zero, and then go
                // through the sensitive-string formatter at that level; level 0 shows lengths
                // only.
                if (TraceLevel != 0)
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, ", Contents={0}", SensitiveString.FormatSensitiveString(xml, TraceLevel));
                }
            }
            else
            {
                sb.Append(", XML is null");
            }

            sb.Append("]");
            return sb.ToString();
        }


        /// <summary>
        /// Determines whether the specified Object is equal to the current Object.
        /// </summary>
        /// <param name="obj">Another object to compare to. </param>
        public override bool Equals(object obj)
        {
            if (Object.ReferenceEquals(this, obj))
            {
                return true;
            }

            AttachedData ad = obj as AttachedData;
            if (ad == null)
            {
                return false;
            }

            // Instances in different formats are never equal, even if their XML would match.
            if (ad.Format != this.Format)
            {
                return false;
            }

            switch (this.Format)
            {
                case AttachedDataFormat.Str:
                    // Comparison goes straight to the stored fields, so both sides are expected to
                    // hold non-null data for their format.
                    return ad._strdata.Equals(_strdata);

                case AttachedDataFormat.Bin:
                    if (ad._bindata.Length != _bindata.Length)
                    {
                        return false;
                    }
                    for (int i = 0; i < _bindata.Length; i++)
                    {
                        if (ad._bindata[i] != this._bindata[i])
                        {
                            return false;
                        }
                    }
                    return true;

                case AttachedDataFormat.KVP:
                    if (ad._kvpdata.Count != _kvpdata.Count)
                    {
                        return false;
                    }
                    // Counts are checked first so a key lookup walk over one side is enough; a key
                    // present here but missing in the other dictionary makes them unequal.
                    foreach (string key in _kvpdata.Keys)
                    {
                        string otherValue;
                        if (!ad._kvpdata.TryGetValue(key, out otherValue) || otherValue != _kvpdata[key])
                        {
                            return false;
                        }
                    }
                    return true;

                default:
                    return ad.XMLData.Equals(this.XMLData);
            }
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        public override int GetHashCode()
        {
            // Key-value data hashes its pairs in any order, as Equals compares them; the other
            // formats hash their XML serialization.
            if (_format == AttachedDataFormat.KVP && _kvpdata != null)
            {
                int hash = 0;
                foreach (string key in _kvpdata.Keys)
                {
                    hash ^= (key + "=" + _kvpdata[key]).GetHashCode();
                }
                return hash;
            }
            return XMLData.GetHashCode();
        }

        /// <summary>
        /// Determines whether two specified instances of AttachedData are equal.
        /// </summary>
        public static bool operator ==(AttachedData ad1, AttachedData ad2)
        {
            // Nulls are handled before calling Equals so comparing with null never dereferences a
            // null instance.
            if ((object)ad1 == null && (object)ad2 == null)
                return true;
            if ((object)ad1 == null)
                return false;
            return ad1.Equals(ad2);
        }

        /// <summary>
        /// Determines whether two specified instances of AttachedData are not equal.
        /// </summary>
        public static bool operator !=(AttachedData ad1, AttachedData ad2)
        {
            return !(ad1 == ad2);
        }
    }

    /// <summary>
    /// Helper class for emitting CCT debug trace.
    /// </summary>
    public class CCTTraceListener : TextWriterTraceListener
    {
        /// <summary>
        /// Time format for log entries.
        /// </summary>
        public const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private const string NoContactID = "None";
        private static int s_numInstances = 0;
        private string m_circLogPath;

        /// <summary>
        /// Initializes a new instance of the CCTTraceListener class.
        /// </summary>
        /// <param name="fileName">The name of the file used to store diagnostic tracing.</param>
        public CCTTraceListener(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("fileName", "A file name must be supplied.");

            m_circLogPath = fileName;
            // The count is shared by all listeners and read by InUse; Interlocked keeps it exact
            // when listeners are built and disposed on different threads.
            Interlocked.Increment(ref s_numInstances);
        }

        /// <summary>
        /// Initializes a new instance of the CCTTraceListener class with the specified name.
        /// </summary>
        public CCTTraceListener(string fileName, string name)
        {
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("fileName", "A file name must be supplied.");

            // The file is opened by CreateWriter as a CircularFileStream, as in the other constructor.
            Name = name;
            m_circLogPath = fileName;
            Interlocked.Increment(ref s_numInstances);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the System.Diagnostics.TextWriterTraceListener and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The count is dropped only on an explicit dispose, not from a finalizer path.
            if (disposing)
            {
                Interlocked.Decrement(ref s_numInstances);
            }
        }

        private void CreateWriter()
        {
            // Unlocked fast path; the writer is checked again under the lock so two threads racing
            // here create only one stream.
            if (Writer != null)
                return;

            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (null != m_circLogPath && Writer == null)
                {
                    Stream stream = null;
                    IOException noOverWriteError = null;
                    try
                    {
                        // The log file is opened lazily on first output, so configuration
                        // attributes such as maxFileSize are read after the listener has been set
                        // up from config rather than in the constructor.
                        stream = new CircularFileStream(m_circLogPath, MaxFileSize, MaxNumFiles, FileMode.Append);
                    }
                    catch (IOException noOverwriteEx)
                    {
                        // The log file could not be opened (typically because another running
                        // program still holds it).  Log to a new file instead, whose base name
                        // gets a unique GUID component while keeping the same extension.

                        noOverWriteError = noOverwriteEx;

                        string fullname = System.IO.Path.GetFullPath(m_circLogPath);
                        string path = System.IO.Path.GetDirectoryName(fullname);
                        string filenameonly = System.IO.Path.GetFileNameWithoutExtension(fullname);
                        string extension = System.IO.Path.GetExtension(fullname);

                        string guid = "_" + Guid.NewGuid().ToString("", System.Globalization.CultureInfo.InvariantCulture);
                        // A trailing "_0" or "_1" is kept at the end of the new name so
                        // CircularFileStream still recognises it as a numbering offset. Example:
                        // "app_1.log" becomes "app_<guid>_1.log"; "app.log" becomes
                        // "app_<guid>.log".
                        if (filenameonly.EndsWith("_0", StringComparison.Ordinal)
                            || filenameonly.EndsWith("_1", StringComparison.Ordinal))
                        {
                            string oldbase = filenameonly.Substring(0, filenameonly.Length - 2);
                            string appendage = filenameonly.Substring(filenameonly.Length - 2);
                            filenameonly = oldbase + guid + appendage;
                        }
                        else
                        {
                            filenameonly = filenameonly + guid;
                        }
                        // The fallback path replaces the configured path for the rest of this
                        // listener's life, so later writer creation goes to the GUID file.
                        m_circLogPath = System.IO.Path.Combine(path, filenameonly + extension);

                        stream = new CircularFileStream(m_circLogPath, MaxFileSize, MaxNumFiles, FileMode.Append);
                    }

                    Writer = new StreamWriter(stream);

                    // The notice is written into the fallback file itself, after Writer is set, so
                    // whoever reads that log learns why it exists and what error the original file
                    // gave.
                    if (noOverWriteError != null)
                    {
                        base.WriteLine("Unable to log messages to appropriate log file as the file could not be opened for writing; logging to this file instead.");
                        base.WriteLine("");
                        base.WriteLine("The error was: " + noOverWriteError.Message);
                        if (noOverWriteError.InnerException != null)
                        {
                            base.WriteLine("Inner Exception: " + noOverWriteError.InnerException.ToString());
                        }
                        base.WriteLine("");
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Writes CCT trace data to the listener using the specified format information.
        /// </summary>
        public override void TraceData(TraceEventCache eventCache, String source, TraceEventType eventType, int id, object data)
        {
            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, null, null, data, null))
                return;

            CreateWriter();
            
            // Entries are stamped with the event cache time in local time, not with the moment of
            // writing.
            base.WriteLine(FormatHeader(eventCache.DateTime.ToLocalTime(), source, eventType, id) + data.ToString());
        }

        /// <summary>
        /// Writes a message to this instance's text writer.
        /// </summary>
        /// <param name="message">A message to write.</param>
        public override void WriteLine(string message)
        {
            CreateWriter();
            base.WriteLine(message);
        }

        /// <summary>
        /// True because CCTTraceListener locks each logging call with an instance mutex.
        /// </summary>
        public override bool IsThreadSafe
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the custom attributes supported by the trace listener.
        /// </summary>
        /// <returns>A string array naming the custom attributes supported by the trace listener, or null if there are no custom attributes.</returns>
        protected override string[] GetSupportedAttributes()
        {
            List<string> list = new List<string>();

            string[] attrib = base.GetSupportedAttributes();
            if (attrib != null)
            {
                list.AddRange(attrib);
            }

            list.Add("maxNumFiles");
            list.Add("maxFileSize");
            return list.ToArray();
        }

        private string GetAttrValue(string name, string defValue)
        {
            // Attribute names are matched ignoring case, so "MaxFileSize" in config finds
            // "maxFileSize".
            string keyValueToFind = name.ToUpper(CultureInfo.InvariantCulture);

            foreach (System.Collections.DictionaryEntry e in Attributes)
            {
                if (e.Key.ToString().ToUpper(CultureInfo.InvariantCulture) == keyValueToFind)
                {
                    return e.Value.ToString();
                }
            }
            return defValue;
        }

        private int MaxNumFiles
        {
            get
            {
                // Default of 5 files applies when the attribute is missing, empty, not a number or
                // too large for int. A zero or negative value is passed on and rejected by
                // CircularFileStream.
                int result    = 5;

                try
                {
                    string val = GetAttrValue("maxNumFiles", null);
                    if (!string.IsNullOrEmpty(val))
                    {
                        return int.Parse(val, CultureInfo.InvariantCulture);
                    }
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }

                return result;
            }
        }

        private long MaxFileSize
        {
            get
            {
                // default to 10MB
                string result = "10MB";
                long scale    = 1;
                
                string val = GetAttrValue("maxFileSize", result);

                // The suffix match ignores case; a value without KB or MB is taken as bytes.
                // Example: "512KB" gives 512 * 1024 = 524288 bytes; "10MB" gives 10485760.
                if (val.EndsWith("KB", StringComparison.OrdinalIgnoreCase))
                {
                    val = val.Remove(val.Length - 2, 2);
                    scale = 1024;
                }
                else if (val.EndsWith("MB", StringComparison.OrdinalIgnoreCase))
                {
                    val = val.Remove(val.Length - 2, 2);
                    scale = 1024 * 1024;
                }

                try
                {
                    // The number is parsed as int before scaling, so values above int range fail
                    // even when the byte total would fit in a long.
                    return scale * int.Parse(val, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }

                // An unparsable value falls back to 1 MB, not to the 10MB used when the attribute
                // is absent.
                return 1024 * 1024;
            }
        }

        /// <summary>
        /// True while at least one CCTTraceListener instance exists.
        /// </summary>
        internal static bool InUse
        {
            get { return s_numInstances > 0; }
        }

        /// <summary>
        /// Merges a format-object list into the format specification and return the end-result string
        /// </summary>
        /// <returns>Returns the end-result formatted string.</returns>
        public static string FormatString(string format, params object[] args)
        {
            try
            {
                return String.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (Exception)
            {
                // If formatting fails, each argument is replaced by its ToString result and
                // formatting is retried once. An argument whose ToString throws, including a null
                // one, becomes "DISPOSEDorNULL". The caller's args array is changed in place; a
                // bad format string still throws from the retry.
                for (int i = 0; i < args.Length; i++)
                {
                    try
                    {
                        args[i] = args[i].ToString();
                    }
                    catch (Exception)
                    {
                        args[i] = "DISPOSEDorNULL";
                    }
                }
                return String.Format(CultureInfo.InvariantCulture, format, args);
            }
        }

        private static string ToCCTSeverityString(TraceEventType eventType) // for CCT logging standard
        {
            switch (eventType)
            {
                // Severity names follow the CCT logging levels; Verbose and all activity types
                // such as Start or Stop map to "Debug".
                case TraceEventType.Critical:
                    return "Crit";
                case TraceEventType.Error:
                    return "Major";
                case TraceEventType.Warning:
                    return "Minor";
                case TraceEventType.Information:
                    return "Info";
            }
            return "Debug";
        }

        private static string FormatHeader(DateTime timestamp, string source, TraceEventType eventtype, int eventid)
        {
            Thread thread = Thread.CurrentThread;
            string threadName = thread.ManagedThreadId.ToString(CultureInfo.InvariantCulture);
            // The thread name is appended only when set, giving "12" or "12 (Worker)".
            if (null != thread.Name)
            {
                threadName += " (" + thread.Name + ")";
            }
            // The header ends with a tab so the message body follows as the next tab-separated
            // field.
            return String.Format(
                    CultureInfo.InvariantCulture,
                    "{0}\t{1}\t{2}\t{3}\t{4}\t",
                    timestamp.ToString(TimestampFormat, CultureInfo.InvariantCulture),
                    source,
                    threadName,
                    eventid,
                    ToCCTSeverityString(eventtype));
        }

        /// <summary>
        /// Helper method to emit a trace entry in a standard format. 
        /// </summary>
        /// <param name="contact">The contact ID to include in the message.</param>
        /// <param name="category">The trace category.</param>
        /// <param name="objectname">Object on which to perform action.</param>
        /// <param name="format">Format string or message.</param>
        /// <param name="args">List of Objects to format.</param>
        /// <returns>A formatted message string.</returns>
        public static string FormatSourceBasedMessage(string contact, CCTTraceCategory category, string objectname, string format, params object[] args)
        {
            // A missing contact is logged as "None" so the column count of every line stays the
            // same.
            if (contact == null)
                contact = NoContactID;

            string msg = FormatString(format, args);
            return FormatString("{0}\t{1}\t{2}\t{3}", contact, category, objectname, msg);
        }

        /// <summary>
        /// Helper method to emit a trace entry in a standard format.
        /// </summary>
        /// <param name="timestamp">The timestamp when the event occurred.</param>
        /// <param name="source">The source of the event.</param>
        /// <param name="eventid">The unique ID for the event type.</param>
        /// <param name="eventtype">The event type.</param>
        /// <param name="contact">The contact ID to include in the message.</param>
        /// <param name="category">The trace category.</param>
        /// <param name="objectname">Object on which to perform action.</param>
        /// <param name="format">Format string or message.</param>
        /// <param name="args">List of Objects to format.</param>
        /// <returns>A formatted message string.</returns>
        public static string FormatTraceBasedMessage(DateTime timestamp, string source, int eventid, TraceEventType eventtype, string contact, CCTTraceCategory category, string objectname, string format, params object[] args)
        {
            string header = FormatHeader(timestamp, source, eventtype, eventid);
            string content = FormatSourceBasedMessage(contact, category, objectname, format, args);
            return header + content;
        }
    }

    /// <summary>
    /// A write-only FileStream that keeps at most MaxFileCount files: the live file plus numbered
    /// older copies, shifted up by one each time the live file would grow past MaxFileLength.
    /// </summary>
    internal class CircularFileStream : FileStream
    {
        /// <summary>
        /// Append is mapped to OpenOrCreate for the base FileStream, since FileStream does not
        /// allow Append together with the Seek and SetLength calls rotation needs; Init then seeks
        /// to the end to get append behaviour.
        /// </summary>
        public CircularFileStream(string path, long maxFileLength, int maxFileCount, FileMode mode) : base(path, BaseFileMode(mode), FileAccess.Write, FileShare.Read)
        {
            Init(path, maxFileLength, maxFileCount, mode);
        }

        #region FileStream
        public override bool CanRead
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1", Justification = "prsreviewed")]
            get
            {
                return false;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "prs_reviewed")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "2", Justification = "prs_reviewed")]
        public override void Write(byte[] array, int offset, int count)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                // Writes are serialized on this instance so the size check, rotation and the write
                // happen as one step between threads.
                int nbytes = Math.Min(count, array.GetLength(0));

                // Rotation happens before a write that would push the file past MaxFileLength, so
                // a file only exceeds the limit when a single write is itself larger than the
                // limit. The check uses the array length capped by count, not count minus offset.
                if (this.Position + nbytes > MaxFileLength)
                {
                    ShuffleFiles();
                }
                base.Write(array, offset, count);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this);
                }
            }
        }
        #endregion

        public long MaxFileLength
        {
            get { return m_maxFileLength; }
        }

        public int MaxFileCount
        {
            get { return m_maxFileCount; }
        }
        
        private void Init(string path, long maxFileLength, int maxFileCount, FileMode mode)
        {
            // Both limits must be positive; a zero file count would make rotation loops never run
            // and a zero length would rotate on every write.
            if (maxFileLength <= 0)
            {
                throw new ArgumentOutOfRangeException("maxFileLength", "Invalid maximum file length.  The length must be greater than zero.");
            }
            if (maxFileCount <= 0)
            {
                throw new ArgumentOutOfRangeException("maxFileCount", "Invalid maximum file count.  The file count must be greater than zero.");
            }

            this.m_maxFileLength = maxFileLength;
            this.m_maxFileCount  = maxFileCount;
            string fullPath   = System.IO.Path.GetFullPath(path);
            
            m_fileDir = System.IO.Path.GetDirectoryName(fullPath);
            m_fileBase = System.IO.Path.GetFileNameWithoutExtension(fullPath);
            m_fileExt = System.IO.Path.GetExtension(fullPath);
            if (null == m_fileBase)
            {
                throw new ArgumentException("Unable to determine the base filename from the supplied pathname.", "path");
            }
            // A base name ending in "_0" or "_1" is treated as already numbered: the suffix is
            // stripped and kept as the numbering offset, so "app_1.log" rotates into app_2.log,
            // app_3.log and so on, and the live file keeps its "_1" name.
            if (m_fileBase.EndsWith("_0", StringComparison.Ordinal))
            {
                m_fileBase   = m_fileBase.Remove(m_fileBase.Length - 2);
                m_baseFileNumbered = true;
                m_fileOffset = 0;
            }
            else if (m_fileBase.EndsWith("_1", StringComparison.Ordinal))
            {
                m_fileBase   = m_fileBase.Remove(m_fileBase.Length - 2);
                m_baseFileNumbered = true;
                m_fileOffset = 1;
            }
            else
            {
                m_baseFileNumbered = false;
                m_fileOffset = 0;
            }

            // Only the overwrite modes delete older rotated files, starting at index 1 so the live
            // file opened by the base constructor is left alone. Every other mode, including
            // Append mapped to OpenOrCreate, keeps them and positions at the end.
            switch (mode)
            {
                // Overwrite operations -- get rid of old files.
                case FileMode.Create:
                case FileMode.CreateNew:
                case FileMode.Truncate:
                    for (int j = 1; j < MaxFileCount; j += 1)
                    {
                        string oldFile = MakeLogFilename(j);
                        if (System.IO.File.Exists(oldFile))
                        {
                            System.IO.File.Delete(oldFile);
                        }
                    }
                    break;
                // Append operations -- preserve old files.
                case FileMode.Open:
                case FileMode.OpenOrCreate:
                default:
                    Seek(0, SeekOrigin.End);
                    break;
            }
        }

        private void ShuffleFiles()
        {
            // Buffered bytes must reach disk before the live file is copied, or the copy would
            // miss the tail of the current log.
            Flush();
            // Rotation walks from the highest index down so each move lands on a name that was
            // just deleted, never overwriting a newer file. Index MaxFileCount-1 is the oldest
            // kept file and is dropped.
            for (int j = MaxFileCount-1; j > 0; j -= 1)
            {
                string dest = MakeLogFilename(j);
                string src  = MakeLogFilename(j - 1);

                if (System.IO.File.Exists(dest))
                {
                    System.IO.File.Delete(dest);
                }

                if (j > 1)
                {
                    if (System.IO.File.Exists(src))
                    {
                        System.IO.File.Move(src, dest);
                    }
                }
                else
                {
                    // The live file is copied rather than moved because this stream still holds it
                    // open; truncating it to zero afterwards restarts writing at position 0 of the
                    // same handle. Example: base "app", offset 0, unnumbered, 5 files: the loop
                    // deletes app_4, moves app_3 to app_4, app_2 to app_3, app_1 to app_2, then
                    // copies app.log to app_1.
                    // Read through a stream that lets this one keep writing (File.Copy does not
                    // on Mono, whose default share for a writer is None).
                    using (FileStream live = new FileStream(Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (FileStream copy = new FileStream(dest, FileMode.Create, FileAccess.Write))
                    {
                        live.CopyTo(copy);
                    }
                    this.SetLength(0);
                }
            }
        }

        private string MakeLogFilename(int index)
        {
            string fmt = "{0}_{1}{2}";
            // Index 0 names the live file. It gets no "_n" suffix unless the caller's name was
            // already numbered, so "app.log" stays "app.log" while "app_0.log" stays "app_0.log".
            if (0 == index && !m_baseFileNumbered)
            {
                fmt = "{0}{2}";
            }
            // The printed number is offset plus index, giving for offset 1: index 0 is "_1", index
            // 1 is "_2".
            return System.IO.Path.Combine(m_fileDir, String.Format(fmt, m_fileBase, (m_fileOffset + index), m_fileExt));
        }

        private static FileMode BaseFileMode(FileMode mode)
        {
            return (mode == FileMode.Append) ? FileMode.OpenOrCreate : mode;
        }


        private long   m_maxFileLength;
        private int    m_maxFileCount;
        private string m_fileDir;
        private string m_fileBase;
        private string m_fileExt;
        private int    m_fileOffset;
        private bool   m_baseFileNumbered;
    }
}
