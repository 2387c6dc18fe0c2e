/*
 * Pairs two versions in a data contract, one for the assembly that defines this type and one for
 * an API version the caller supplies. The static fields name the version at which each feature is
 * marked. ToString prints both versions for tracing.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Minotra.CCT.WCF
{
    [DataContract( Namespace = "Minotra.CCT.WCF" )]
    public class CCTVersion
    {
        private Version _wcfVersion;
        private Version _apiVersion;

        public static readonly Version AcquireResourcesWCFVersion       = new Version("8.1.1.2");
        public static readonly Version ApplicationNameWCFVersion        = new Version("8.2.0.1");
        public static readonly Version MonitorModeImprovementsWCFVersion = new Version("8.2.0.2");
        public static readonly Version ServerTimeWCFVersion             = new Version("8.3.0.2");
        public static readonly Version DynamicPermissionsWCFVersion     = new Version("8.3.0.4");
        public static readonly Version ForceDisconnectFeatureWCFVersion = new Version("8.4.0.2");
        public static readonly Version UserNotificationFeatureWCFVersion = new Version("8.4.0.3");
        public static readonly Version ContactCenterCodesFeatureWCFVersion = new Version("8.4.0.4");
        public static readonly Version OffsiteLoginFeatureWCFVersion = new Version("8.4.0.8");
        public static readonly Version LastLoginTimeFeatureWCFVersion = new Version("9.0.0.0");
        
        public CCTVersion()
        {
        }

        public CCTVersion(Version apiVersion)
        {
            // Reads the version of the assembly that defines the runtime type, so a subclass in
            // another assembly reports that assembly's version.
            _wcfVersion = this.GetType().Assembly.GetName().Version;
            _apiVersion = apiVersion;
        }

        [DataMember]
        public Version WCFVersion
        {
            get { return _wcfVersion; }
            set { _wcfVersion = value; }
        }

        [DataMember]
        public Version APIVersion
        {
            get { return _apiVersion; }
            set { _apiVersion = value; }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "WCF({0}), API({1})", _wcfVersion, _apiVersion);
        }
    }
}
