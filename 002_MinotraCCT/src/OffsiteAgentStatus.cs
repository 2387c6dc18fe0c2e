/*
 * Holds the state of an offsite call (phone, permanent flag and call state) and converts it to and
 * from property strings, in the same way as OffsiteAgentSettings. Both constructors turn an empty
 * phone into null, so a null Phone means there is no phone, and ToPropertyList then leaves that
 * entry out.
 */
using System;
using System.Collections.Generic;
using Minotra.CCT.ProxyLayer;

namespace Minotra.CCT
{
	public class OffsiteAgentStatus
	{
		private string _phone;
		private bool _permanent;
		private OffsiteCallState _callState = OffsiteCallState.Inactive;

		public OffsiteAgentStatus()
		{
		}

		public OffsiteAgentStatus(string phone, bool permanent, OffsiteCallState state)
		{
			_phone = string.IsNullOrEmpty(phone) ? null : phone;
			_permanent = permanent;
			_callState = state;
		}

		internal OffsiteAgentStatus(List<string> status)
		{
			List<KeyValueListEntry> cl = Converter.ToKeyValueList(status);
			// When the conversion yields null, the defaults remain: no phone, not permanent, and
			// Inactive.
			if (cl != null) 
			{
				foreach (KeyValueListEntry val in cl) 
				{
					switch (val.Key) 
					{
						case "Phone":
							_phone = val.Value;
							if (string.IsNullOrEmpty(_phone))
								_phone = null;
							break;
						case "Permanent":
							_permanent = val.BooleanValue;
							break;
						case "State":
							_callState = Converter.ToOffsiteCallState(val.Value);
							break;
					}
				}
			}
		}

		public List<string> ToPropertyList()
		{
			List<string> properties = new List<string>();

			// Phone and Permanent are written only when set. State is always written, so an
			// Inactive status with no phone gives just "State=Inactive".
			if (Phone != null)
			{
				properties.Add("Phone=" + Phone);
			}
			if (Permanent) {
				properties.Add("Permanent=" + Permanent);
			}
			properties.Add("State=" + CallState);

			return (properties);
		}

		public string Phone { get { return (_phone); } }
		public bool Permanent { get { return (_permanent); } }
		public OffsiteCallState CallState { get { return (_callState); } }

		public override string ToString()
		{
			// A null phone is shown as "<null>".
			return (String.Format("Phone={0}, Permanent={1}, CallState={2}", 
                (Phone == null ? "<null>" : Phone), Permanent, CallState));
		}
	}
}
