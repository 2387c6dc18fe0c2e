#pragma warning disable 1591


namespace Minotra.CCT.WCF
{
    /// <summary>
    /// Constant keys to use for different session login options
    /// </summary>
    public static class SessionLoginOptions
    {
        /// <summary>
        /// OPTIONAL: 
        /// The ID of the VOIP DN (terminal) for a GMA application and the ID of the Phone for a GMA application through which the Agent is
        /// logging in. This ID is reported in the outgoing call event data.
        /// </summary>
        public const string Workstation = "Workstation";


        /// <summary>
        /// OPTIONAL:
        /// Controls the behavior of resource acquistion for the current session.
        ///0-> informs that the CCT user session will continue to acquire any previously acquisition user resources when
        ///    the current user session (i.e. a new login call) is active.
        ///1-> informs that the previously acquired user resources shall be released before acquiring any new user resources.
        /// This is a CCT 8 specific feature is only valid for Media/CCT applications.
        /// Default is 0 -> continue.
        /// </summary>
        public const string ManualAcquisition = "ManualAcquisition";


        /// <summary>
        /// OPTIONAL:
        /// The name of the application to let the server manager know which application of the logged in user is. This name shall be the exact name of an enabled Application entry in the server manager. This information is currently used to limit the number of times an agent can log into a contact center. 
        /// Default is the name of login identity.
        /// </summary>
        public const string ApplicationName = "ApplicationName";


        /// <summary>
        /// OPTIONAL:
        /// Root node for profile. Valid values are:
        /// ResourceSetup              -  Implies resource acquisition and establishment of associations between phones and users and lines.
        /// ResourceSetup & BeginWork  -  All behaviors from resource setup, plus agent to be logged into a line/position after login or PSC work/break/offhook/avaliable state monitoring.
        /// </summary>
        public const string Profile = "Profile";


        /// <summary>
        /// OPTIONAL:
        /// Instructs the legacy server to forward contact control commands from the licensed contact center client library over
        ///its internal communication to any other connected client library and servers. Used to assist in synchronization of a web based application
        ///superceding an existing client-server application. 0 disables forwarding, any other value enables forwarding. Defaults to "0" (disabled).
        /// </summary>
        public const string ContactControlService = "ContactControlService";


    }
}
#pragma warning restore 1591
