/*
 * String constants for contact type names. They can be compared with or passed as contact-type
 * strings, such as ITerminal.ContactTypes or the contactType argument of ITerminal.Originate.
 */
using System;

namespace Minotra.CCT
{
    /// <summary>
    /// Names of the contact types.
    /// </summary>
    [Serializable]
    public static class ContactTypes
    {
        public const string Voice = "Voice";
        public const string EMail = "EMail";
        public const string WebCommunication = "Web_Communications";
        public const string Outbound = "Outbound";
        [Obsolete("The PredictiveOutbound contact type has been replaced by SEROutbound.", false)]
        public const string PredictiveOutbound = "SER_Outbound";
        public const string Video = "Video";
        public const string IM = "IM";
        public const string OpenQ = "OpenQ";
        public const string Fax = "Fax";
        public const string VoiceMail = "Voice_Mail";
        public const string SMS = "SMS";
        public const string ScannedDocument = "Scanned_Document";
        public const string POMOutbound = "POM_Outbound";
        public const string SEROutbound = "SER_Outbound";
        public const string EliteVoice = "Elite_Voice";
        public const string SocialNetworking = "Social_Networking";
    }
}
