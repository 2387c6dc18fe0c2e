/*
 * Translates between the WCF service's wire types, which carry enum values as names or integers,
 * and the library's own enums and classes, in both directions. Each string-to-enum method fills a
 * static name map on its first call, under a lock on that map, and answers later calls from it. A
 * name not found in the map falls back to a default member. The Full…State methods combine two
 * such state lookups with a reason lookup into a FullState. KeyValueListEntry parses and rebuilds
 * the "key=value" strings that ToKeyValueList and ToStringList convert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Minotra.CCT;

namespace Minotra.CCT.ProxyLayer {
	/// <summary>
	/// Stateless apart from the lazily built maps below, so all methods can be called from any
	/// thread.
	/// </summary>
	internal static class Converter {
		/// <summary>
		/// There is one name-to-member map per enum, keyed by the member's ToString name, and
		/// lookups are case-sensitive. Each map is locked on itself while it is filled and while it
		/// is read.
		/// </summary>
		private static readonly Dictionary<string, ResourceState> _resourceStateMap = new Dictionary<string, ResourceState> ();
		private static readonly Dictionary<string, Reason> _reasonMap = new Dictionary<string, Reason> ();
		private static readonly Dictionary<string, Error> _errorMap = new Dictionary<string, Error> ();
		private static readonly Dictionary<string, ConnectionState> _connectionStateMap =
			new Dictionary<string, ConnectionState> ();
		private static readonly Dictionary<string, TerminalConnectionState> _termConnStateMap =
			new Dictionary<string, TerminalConnectionState> ();
		private static readonly Dictionary<string, AgentReadyState> _readyStateMap =
			new Dictionary<string, AgentReadyState> ();
		private static readonly Dictionary<string, OffsiteAgentMode> _offsiteAgentModeMap =
			new Dictionary<string, OffsiteAgentMode> ();
		private static readonly Dictionary<string, OffsiteCallState> _offsiteCallStateMap =
			new Dictionary<string, OffsiteCallState> ();
		private static readonly Dictionary<string, TransportType> _transportTypeMap =
			new Dictionary<string, TransportType> ();

		/// <summary>
		/// Each flag is set, inside its map's lock, once the map is filled, so the fill loop runs
		/// only once; a second fill would call Add on existing keys and throw ArgumentException.
		/// </summary>
		private static bool _resourceStateMapPopulated;
		private static bool _reasonMapPopulated;
		private static bool _errorMapPopulated;
		private static bool _connectionStateMapPopulated;
		private static bool _termConnStateMapPopulated;
		private static bool _readyStateMapPopulated;
		private static bool _offsiteAgentModeMapPopulated;
		private static bool _offsiteCallStateMapPopulated;
		private static bool _transportTypeMapPopulated;

		/// <summary>
		/// The fill walks upward from ResourceState.Invalid, adding 1 while the value is defined,
		/// so only members with consecutive values from Invalid get names. Filling and lookup share
		/// the lock, so a concurrent first call never sees a half-filled map.
		/// </summary>
		public static ResourceState ToResourceState(string strState) {
			lock (_resourceStateMap) {
				if (!_resourceStateMapPopulated) {
					for (ResourceState eState = ResourceState.Invalid ;
						Enum.IsDefined(typeof(ResourceState), eState) ;
						eState += 1) {

						_resourceStateMap.Add(eState.ToString (), eState);
					}
					_resourceStateMapPopulated = true;
				}
				// A name that matches no member, such as one in different letter case, falls
				// through to ResourceState.Unknown; a null strState reaches ContainsKey, which
				// throws ArgumentNullException.
				if (_resourceStateMap.ContainsKey (strState))
					return _resourceStateMap [strState];
			}
			return ResourceState.Unknown;
		}

		/// <summary>
		/// Both state names go through ToResourceState and the reason through ToReason, so an
		/// unrecognised reason becomes Reason.Default.
		/// </summary>
		public static FullState<ResourceState> ToFullResourceState(WCF.CCTResourceState state) {
			return  new FullState<ResourceState>(
					ToResourceState(state.CurrentState),
					ToResourceState(state.PreviousState),
					ToReason(state.Reason));
		}

		/// <summary>
		/// This is the same lazy lookup, walked from Reason.Default, and Reason.Default is also the
		/// fallback, so an unrecognised reason reads the same as the default.
		/// </summary>
		internal static Reason ToReason (string reason) {
			lock (_reasonMap) {
				if (!_reasonMapPopulated) {
					for (Reason eReason = Reason.Default ;
						Enum.IsDefined(typeof(Reason), eReason) ;
						eReason += 1) {

						_reasonMap.Add(eReason.ToString (), eReason);
					}
					_reasonMapPopulated = true;
				}
				if (_reasonMap.ContainsKey (reason))
					return _reasonMap [reason];
			}
			return Reason.Default;
		}

		/// <summary>
		/// The integer is checked against the defined Error values directly, with no map; a code
		/// with no matching member returns Error.Unknown rather than an undefined enum value.
		/// </summary>
		internal static Error ToError(int iError) {
			return (Enum.IsDefined (typeof(Error), iError) ? ((Error)iError) : Error.Unknown);
		}

		/// <summary>
		/// This is the name-based counterpart of the integer overload; its map is walked upward
		/// from Error.Success.
		/// </summary>
		internal static Error ToError (string error) {
			lock (_errorMap) {
				if (!_errorMapPopulated) {
					for (Error eError = Error.Success ;
						Enum.IsDefined(typeof(Error), eError) ;
						eError += 1) {

						_errorMap.Add(eError.ToString (), eError);
					}
					_errorMapPopulated = true;
				}
				if (_errorMap.ContainsKey (error))
					return _errorMap [error];
			}
			return Error.Unknown;
		}

		/// <summary>
		/// The map is built from ConnectionState.Alerting upward, and unknown names give
		/// ConnectionState.Unknown.
		/// </summary>
		public static ConnectionState ToConnectionState(string state) {
			lock (_connectionStateMap) {
				if (!_connectionStateMapPopulated) {
					for (ConnectionState eState = ConnectionState.Alerting ;
						Enum.IsDefined(typeof(ConnectionState), eState) ;
						eState += 1) {

						_connectionStateMap.Add(eState.ToString (), eState);
					}
					_connectionStateMapPopulated = true;
				}
				if (_connectionStateMap.ContainsKey (state))
					return _connectionStateMap [state];
			}
			return ConnectionState.Unknown;
		}

		public static FullState<ConnectionState> ToFullConnectionState(WCF.CCTResourceState state) {
			return  new FullState<ConnectionState>(
					ToConnectionState(state.CurrentState),
					ToConnectionState(state.PreviousState),
					ToReason(state.Reason));
		}

		/// <summary>
		/// The map is built from TerminalConnectionState.Active upward, and unknown names give
		/// TerminalConnectionState.Unknown.
		/// </summary>
		public static TerminalConnectionState ToTermConnState(string state) {
			lock (_termConnStateMap) {
				if (!_termConnStateMapPopulated) {
					for (TerminalConnectionState eState = TerminalConnectionState.Active ;
						Enum.IsDefined(typeof(TerminalConnectionState), eState) ;
						eState += 1) {

						_termConnStateMap.Add(eState.ToString (), eState);
					}
					_termConnStateMapPopulated = true;
				}
				if (_termConnStateMap.ContainsKey (state))
					return _termConnStateMap [state];
			}
			return TerminalConnectionState.Unknown;
		}

		public static FullState<TerminalConnectionState> ToFullTermConnState(WCF.CCTResourceState state) {
			return new FullState<TerminalConnectionState>(
					ToTermConnState(state.CurrentState),
					ToTermConnState(state.PreviousState),
					ToReason(state.Reason));
		}


		internal static AgentReadyState ToAgentReadyState(string readyState) {
			// This is the only lookup that returns early on null, before taking the lock, so a
			// null name never reaches ContainsKey.
			if (readyState == null)
				return AgentReadyState.Unknown;
			lock (_readyStateMap) {
				if (!_readyStateMapPopulated) {
					for (AgentReadyState eState = AgentReadyState.Unknown ;
						Enum.IsDefined(typeof(AgentReadyState), eState) ;
						eState += 1) {

						_readyStateMap.Add(eState.ToString (), eState);
					}
					_readyStateMapPopulated = true;
				}
				if (_readyStateMap.ContainsKey (readyState))
					return _readyStateMap [readyState];
			}
			return AgentReadyState.Unknown;
		}

		/// <summary>
		/// A positive count wins over the flag: 3 messages builds the count form, while 0 falls
		/// back to the IsMessageWaiting flag. A null input returns null.
		/// </summary>
		public static MessageWaiting ToMessageWaiting(WCF.CCTMessageWaiting cctmw) {
			if (cctmw == null)
				return null;
			if (cctmw.NumberOfMessages > 0)
				return new MessageWaiting(cctmw.NumberOfMessages);
			return new MessageWaiting(cctmw.IsMessageWaiting);
		}

		/// <summary>
		/// The same precedence applies in reverse, so a round trip keeps the count whenever it is
		/// positive.
		/// </summary>
		public static WCF.CCTMessageWaiting ToCCTMessageWaiting(MessageWaiting mw) {
			if (mw == null)
				return null;
			if (mw.NumberOfMessages > 0)
				return new WCF.CCTMessageWaiting(mw.NumberOfMessages);
			return new WCF.CCTMessageWaiting(mw.IsMessageWaiting);
		}


		/// <summary>
		/// The wire integers are cast straight to ForwardCondition and ForwardFilter with no range
		/// check. The originator address is kept only when the filter is SpecificAddress; any other
		/// filter builds the form that stores the filter.
		/// </summary>
		public static Forwarding ToForwarding(WCF.CCTForwardingInstruction input) {
			ForwardCondition condition = (ForwardCondition)input.Condition;
			ForwardFilter filter = (ForwardFilter)input.Filter;
			if (filter == ForwardFilter.SpecificAddress)
				return new Forwarding(input.Destination, condition, input.Originator);
			return new Forwarding(input.Destination, condition, filter);
		}

		/// <summary>
		/// A null input returns null rather than an empty array, and each element must be a
		/// WCF.CCTForwardingInstruction or the cast throws InvalidCastException.
		/// </summary>
		public static Forwarding[] ToForwardingArray(ArrayList input) {
			Forwarding[] output = null;
			if (input != null) {
				output = new Forwarding[input.Count];
				for (var i=0; i<input.Count; i++)
					output[i] = Converter.ToForwarding
						((WCF.CCTForwardingInstruction)input[i]);
			}
			return output;
		}

		/// <summary>
		/// Condition and filter are sent as integers together with both addresses, whatever the
		/// filter; ToForwarding decides on the way back which of them is used.
		/// </summary>
		public static WCF.CCTForwardingInstruction ToCCTForwardingInstruction(Forwarding input) {
			return new WCF.CCTForwardingInstruction(
				(int)input.Condition,
				(int)input.Filter,
				input.DestinationAddress,
				input.OriginatorAddress);
		}

		/// <summary>
		/// A null input returns null, and otherwise the order of the elements is kept.
		/// </summary>
		public static ArrayList ToCCTForwardingInstructionArray(Forwarding[] input) {
			ArrayList output = null;
			if (input != null) {
				output = new ArrayList ();
				for (var i=0; i<input.Length; i++)
					output.Add(Converter.ToCCTForwardingInstruction(input[i]));
			}
			return output;
		}

		/// <summary>
		/// The map is walked from OffsiteAgentMode.Unknown upward, which is also the fallback for
		/// unrecognised names.
		/// </summary>
		public static OffsiteAgentMode ToOffsiteAgentMode(string mode) {
			lock (_offsiteAgentModeMap) {
				if (!_offsiteAgentModeMapPopulated) {
					for (OffsiteAgentMode eMode = OffsiteAgentMode.Unknown ;
						Enum.IsDefined(typeof(OffsiteAgentMode), eMode) ;
						eMode += 1) {

						_offsiteAgentModeMap.Add(eMode.ToString (), eMode);
					}
					_offsiteAgentModeMapPopulated = true;
				}
				if (_offsiteAgentModeMap.ContainsKey (mode))
					return _offsiteAgentModeMap [mode];
			}
			return OffsiteAgentMode.Unknown;
		}

		/// <summary>
		/// The map is walked from OffsiteCallState.Unknown upward, which is also the fallback for
		/// unrecognised names.
		/// </summary>
		public static OffsiteCallState ToOffsiteCallState(string state) {
			lock (_offsiteCallStateMap) {
				if (!_offsiteCallStateMapPopulated) {
					for (OffsiteCallState eState = OffsiteCallState.Unknown ;
						Enum.IsDefined(typeof(OffsiteCallState), eState) ;
						eState += 1) {

						_offsiteCallStateMap.Add(eState.ToString (), eState);
					}
					_offsiteCallStateMapPopulated = true;
				}
				if (_offsiteCallStateMap.ContainsKey (state))
					return _offsiteCallStateMap [state];
			}
			return OffsiteCallState.Unknown;
		}

		public static TransportType ToTransportType(string transporttype) {
			lock (_transportTypeMap) {
				if (!_transportTypeMapPopulated) {
					for (TransportType eTransport = TransportType.Unknown ;
						Enum.IsDefined(typeof(TransportType), eTransport) ;
						eTransport += 1) {
						_transportTypeMap.Add(eTransport.ToString(), eTransport);
					}
					_transportTypeMapPopulated = true;
				}
				if (_transportTypeMap.ContainsKey(transporttype))
					return _transportTypeMap[transporttype];
			}
			return TransportType.Unknown;
		}

		/// <summary>
		/// The transport name goes through ToTransportType, and ToCCTServerEndpoint sends the
		/// enum's ToString name, which is exactly the key that map is built from, so a defined
		/// transport survives the round trip.
		/// </summary>
		public static ServerEndpoint ToServerEndpoint(WCF.CCTServerEndpoint cctse) {
			if (cctse == null)
				return null;
			return new ServerEndpoint(ToTransportType(cctse.Transport), cctse.Address, cctse.Port);
		}

		public static WCF.CCTServerEndpoint ToCCTServerEndpoint(ServerEndpoint se) {
			if (se == null)
				return null;
			return new WCF.CCTServerEndpoint(se.Transport.ToString (), se.Address, se.Port);
		}

		/// <summary>
		/// A null list returns null, and every entry must contain '=' because the KeyValueListEntry
		/// constructor requires it.
		/// </summary>
		public static List<KeyValueListEntry> ToKeyValueList(List<string> entries) {
			if (entries == null)
				return null;
			var kvList = new List<KeyValueListEntry> ();
			foreach (string entry in entries)
				kvList.Add(new KeyValueListEntry(entry));
			return kvList;
		}

		/// <summary>
		/// This is the inverse of ToKeyValueList through KeyValueListEntry.ToString, so null values
		/// go back out as the &lt;NULL&gt; marker.
		/// </summary>
		public static List<string> ToStringList(List<KeyValueListEntry> entries) {
			if (entries == null)
				return null;
			var kvList = new List<string> ();
			foreach (KeyValueListEntry entry in entries)
				kvList.Add(entry.ToString ());
			return kvList;
		}
	}

	/// <summary>
	/// A key/value pair carried on the wire as one "key=value" string, in which the literal marker
	/// text stands for a null value.
	/// </summary>
	public class KeyValueListEntry {
		private const string NullValue = "<NULL>";
		private string _key;
		private string _value;

		/// <summary>
		/// The string is split at the first '=', so "a=b=c" gives key "a" and value "b=c". With no
		/// '=', IndexOf returns -1 and Substring(0, -1) throws ArgumentOutOfRangeException.
		/// </summary>
		internal KeyValueListEntry (string keyPlusValue) {
			int splitIndex = keyPlusValue.IndexOf ('=');
			_key = keyPlusValue.Substring (0, splitIndex);
			_value = keyPlusValue.Substring (splitIndex + 1);
			// A value equal to the marker becomes a real null, and ToString turns it back into the
			// marker.
			if (_value != null && _value.Equals (KeyValueListEntry.NullValue))
				_value = null;
		}

		public string Key {
			get { return _key; }
		}

		public string Value {
			get { return _value; }
		}

		/// <summary>
		/// Convert.ToBoolean returns false for a null value, accepts "True" or "False" in any
		/// letter case, and throws FormatException for any other text.
		/// </summary>
		public bool BooleanValue {
			get { return Convert.ToBoolean(this.Value); }
		}

		public override string ToString () {
			return string.Format ("{0}={1}", Key, ((Value == null) ? KeyValueListEntry.NullValue : Value));
		}
	}
}
