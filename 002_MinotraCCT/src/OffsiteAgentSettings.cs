/*
 * Holds the offsite agent configuration (mode, mandatory flag, alternate-phone flag and a list of
 * phones) and converts it to and from a list of property strings. The list constructor reads
 * entries through Converter.ToKeyValueList. ToPropertyList writes back entries using the same
 * keys. Mandatory is evaluated against Mode when read, so the stored flag only counts in Permanent
 * or OnDemand mode.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Minotra.CCT.ProxyLayer;

namespace Minotra.CCT
{
    public class OffsiteAgentSettings
    {
        private Boolean _altAllowed;
        private Boolean _mandatory;
        /// <summary>
        /// With the default Disabled mode, Mandatory reads false even if _mandatory is true.
        /// </summary>
        private OffsiteAgentMode _mode = OffsiteAgentMode.Disabled;
        private List<String> _phones = new List<String>();

        internal OffsiteAgentSettings()
        {
        }

        public OffsiteAgentSettings(OffsiteAgentMode mode, Boolean mandatory, Boolean altAllowed, String phone1, String phone2)
        {
            _mode = mode;
            _altAllowed = altAllowed;
            _mandatory = mandatory;

            // AddPhone skips null or empty values, so passing only phone1 yields a one-element
            // list.
            AddPhone(phone1);
            AddPhone(phone2);
        }

        internal OffsiteAgentSettings(List<String> settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            List<KeyValueListEntry> cl = Converter.ToKeyValueList(settings);

            foreach (KeyValueListEntry val in cl)
            {
                // Unknown keys are ignored and a repeated Mode, Mandatory or AlternatePhoneAllowed
                // key keeps its last value. Each Phone entry appends, so repeated Phone keys build
                // the list in order. The relative order of Mode and Mandatory entries does not
                // matter, because the getter checks Mode when it is read.
                switch (val.Key)
                {
                    case "Mode":
                        Mode = Converter.ToOffsiteAgentMode(val.Value);
                        break;
                    case "Mandatory":
                        Mandatory = val.BooleanValue;
                        break;
                    case "AlternatePhoneAllowed":
                        AlternatePhoneAllowed = val.BooleanValue;
                        break;
                    case "Phone":
                        AddPhone(val.Value);
                        break;
                }
            }
        }

        public List<String> ToPropertyList()
        {
            List<String> properties = new List<string>();

            // Mode is always written, but the two flags are written only when true, so a missing
            // key means false. Because the Mandatory getter is used, a stored true under Disabled
            // mode is dropped. Example: Permanent, mandatory, phone "100" gives "Mode=Permanent",
            // "Mandatory=True", "Phone=100".
            properties.Add("Mode=" + Mode);
            if (Mandatory)
            {
                properties.Add("Mandatory=" + Mandatory);
            }
            if (AlternatePhoneAllowed)
            {
                properties.Add("AlternatePhoneAllowed=" + AlternatePhoneAllowed);
            }
            foreach (String phone in Phones)
            {
                properties.Add("Phone=" + phone);
            }

            return (properties);
        }

        public OffsiteAgentMode Mode
        {
            get { return (_mode); }
            internal set { _mode = value; }
        }

        public Boolean Mandatory
        {
            get
            {
                // Example: OnDemand with _mandatory true reads true, while Disabled with
                // _mandatory true reads false.
                switch (Mode)
                {
                    case OffsiteAgentMode.Permanent:
                    case OffsiteAgentMode.OnDemand:
                        return (_mandatory);
                }
                return (false);
            }
            internal set { _mandatory = value; }
        }

        public Boolean AlternatePhoneAllowed
        {
            get { return (_altAllowed); }
            internal set { _altAllowed = value; }
        }

        public List<String> Phones
        {
            // Returns a copy, so changes made by callers do not reach _phones. The list grows only
            // through AddPhone.
            get { return (new List<String>(_phones)); }
        }

        internal void AddPhone(String phone)
        {
            if (!String.IsNullOrEmpty(phone))
            {
                _phones.Add(phone);
            }
        }

        public override string ToString()
        {
            StringBuilder phones = new StringBuilder();

            foreach (String phone in Phones)
            {
                if (phones.Length > 0)
                {
                    phones.Append(",");
                }
                phones.Append(phone);
            }
            if (phones.Length == 0)
            {
                phones.Append("<none>");
            }

            return (String.Format("Mode={0}, Mandatory={1}, AltPhoneAllowed={2}, Phones={3}", 
                Mode, Mandatory, AlternatePhoneAllowed, phones));
        }
    }
}
