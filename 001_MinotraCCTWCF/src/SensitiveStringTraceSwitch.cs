#pragma warning disable 1591
using System.Diagnostics;
using System.Security.Cryptography;


namespace Minotra.CCT.WCF
{
    /// <summary>
    /// Deriviative of trace switch class. Has special properties which
    /// control how sensitive strings are logged.
    /// </summary>
    public class SensitiveStringTraceSwitch : Switch
    {
        /// <summary>
        /// Level is copied once from SwitchSetting in the constructor. Later changes to
        /// SwitchSetting are not picked up, and setting Level does not write back to SwitchSetting.
        /// A default value such as "-100" is parsed by Switch as an integer setting.
        /// </summary>
        private int _level;

        /// <summary>
        /// Constructor initializes switch setting and level
        /// </summary>
        /// <param name="displayName">Switch display name</param>
        /// <param name="description">Switch description</param>
        public SensitiveStringTraceSwitch(string displayName, string description) :
            base(displayName, description)
        {
            // Initialize level to system setting
            _level = base.SwitchSetting;
        }

        /// <summary>
        /// Constructor initializes switch setting and level
        /// </summary>
        /// <param name="displayName">Switch display name</param>
        /// <param name="description">Switch description</param>
        /// <param name="defaultSwitchValue">Default switch setting</param>
        public SensitiveStringTraceSwitch(string displayName, string description, string defaultSwitchValue) :
            base(displayName, description, defaultSwitchValue)
        {
            // Initialize level to system setting
            _level = base.SwitchSetting;
        }


        /// <summary>
        /// Gets and sets the current numeric trace level
        /// </summary>
        public int Level
        {
            get
            {
                return _level;
            }
            set
            {
                _level = value;
            }
        }

    }
}
#pragma warning restore 1591
