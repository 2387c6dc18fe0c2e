#pragma warning disable 1591


namespace Minotra.CCT.WCF
{
    /// <summary>
    /// Contains string constants used to identify CCT events.
    /// </summary>
    public static class CCTEventNames
    {
        /// <summary>
        /// Every state-changed name below ends with this suffix, so "TerminalStateChanged" is
        /// "Terminal" followed by it.
        /// </summary>
        internal const string StateChangedEventNameSuffix = "StateChanged";
        /// <summary>
        /// Every property-changed name below ends with this suffix; Contact has a property-changed
        /// name but no state-changed one.
        /// </summary>
        internal const string PropertyChangedEventNameSuffix = "PropertyChanged";


        public const string ServerStateChangedEventName = "ServerStateChanged";
        public const string TerminalStateChangedEventName = "TerminalStateChanged";
        public const string AddressStateChangedEventName = "AddressStateChanged";
        public const string UserStateChangedEventName = "UserStateChanged";
        public const string ConnectionStateChangedEventName = "ConnectionStateChanged";
        public const string RemoteConnectionStateChangedEventName = "RemoteConnectionStateChanged";
        public const string TermConnStateChangedEventName = "TermConnStateChanged";


        public const string TerminalPropertyChangedEventName = "TerminalPropertyChanged";
        public const string AddressPropertyChangedEventName = "AddressPropertyChanged";
        public const string UserPropertyChangedEventName = "UserPropertyChanged";
        public const string ConnectionPropertyChangedEventName = "ConnectionPropertyChanged";
        public const string TermConnPropertyChangedEventName = "TermConnPropertyChanged";
        public const string ContactPropertyChangedEventName = "ContactPropertyChanged";


        /// <summary>
        /// These two form an entering/leaving pair for contacts rather than a state or property
        /// change.
        /// </summary>
        public const string ContactEnteringScopeEventName = "ContactEnteringScope";
        public const string ContactLeavingScopeEventName = "ContactLeavingScope";


        public const string ForcedAnswerEventName = "ForcedAnswer";
        public const string SessionForceDisconnectEventName = "SessionForceDisconnect";


    }
}
#pragma warning restore 1591
