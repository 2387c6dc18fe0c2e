/*
 * Defines the integer code types and helpers that sort them into activity, not-ready-reason and
 * after-call-work families and into system or custom kinds. The predicates are fixed switches over
 * the constants. GetTypeName builds a number-to-label map on first use and caches it in a static
 * field. GetTypeNames and CCTCode.ToString use those labels to format type numbers for display.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Minotra.CCT.WCF
{
    public static class CCTCodeType
    {
        public const int Unknown = -1;
        public const int ActivityCustom = 0;
        public const int ActivitySystem = 1;
        public const int NotReadyReasonCustom = 2;
        public const int NotReadyReasonSystem = 3;
        public const int AfterCallWorkCustom = 4;
        public const int AfterCallWorkSystem = 5;
        public const int ALLCustom = 6;
        /// <summary>
        /// Counts the values 0 through 6; GetTypeName uses it as the exclusive upper bound for map
        /// lookups.
        /// </summary>
        public const int NumCodeTypes = 7;

        /// <summary>
        /// Built lazily by GetTypeName and then reused; it stays null until the first call.
        /// </summary>
        private static Dictionary<int, string> _nameMap;

        public static bool IsSystemDefined(int type)
        {
            switch (type)
            {
                case CCTCodeType.ActivitySystem:
                case CCTCodeType.NotReadyReasonSystem:
                case CCTCodeType.AfterCallWorkSystem:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsNotReadyReasonCode(int type)
        {
            switch (type)
            {
                case CCTCodeType.NotReadyReasonCustom:
                case CCTCodeType.NotReadyReasonSystem:
                // ALLCustom counts as a not-ready-reason code here and as an activity code in
                // IsActivityCode, so type 6 passes both checks.
                case CCTCodeType.ALLCustom:
                    return true;
                default:
                    return false;        
            }
        }

        public static bool IsAfterCallWorkCode(int type)
        {
            switch (type)
            {
                case CCTCodeType.AfterCallWorkCustom:
                case CCTCodeType.AfterCallWorkSystem:
                    return true;
                default:
                    return false;        
            }
        }

        public static bool IsActivityCode(int type)
        {
            switch (type)
            {
                case CCTCodeType.ActivityCustom:
                case CCTCodeType.ActivitySystem:
                case CCTCodeType.ALLCustom:
                    return true;
                default:
                    return false;        
            }
        }

        public static string GetTypeName(int type)
        {
            // Works on a local copy of the field, so the code below uses the map it just built or
            // read.
            Dictionary<int, string> map = _nameMap;

            if( map == null )
            {
                map = new Dictionary<int, string>();

                map.Add( CCTCodeType.Unknown, "Unknown" );
                map.Add( CCTCodeType.ActivityCustom, "Activity" );
                map.Add( CCTCodeType.ActivitySystem, "Sys-Activity" );
                map.Add( CCTCodeType.NotReadyReasonCustom, "NRRC" );
                map.Add( CCTCodeType.NotReadyReasonSystem, "Sys-NRRC" );
                map.Add( CCTCodeType.AfterCallWorkCustom, "ACW" );
                map.Add( CCTCodeType.AfterCallWorkSystem, "Sys-ACW" );
                map.Add(CCTCodeType.ALLCustom, "ALL");

                _nameMap = map;
            }

            // Only 0 through 6 are looked up. Any other value, such as 9, comes back as its digits
            // in the invariant culture, and no exception is raised.
            if( type >= 0 && type < CCTCodeType.NumCodeTypes )
            {
                return map[type];
            }
            else
            {
                return type.ToString( System.Globalization.CultureInfo.InvariantCulture );
            }
        }

        /// <summary>
        /// Joins the labels with commas and no spaces: [1, 4] gives "Sys-Activity,ACW", and an
        /// empty list gives "".
        /// </summary>
        public static string GetTypeNames(List<int> types)
        {
            string typeStr = "";
            foreach (int type in types)
            {
                if( typeStr.Length > 0 )
                    typeStr += ",";
                
                typeStr += CCTCodeType.GetTypeName( type );
            }
            return typeStr;
        }

        public static List<int> SystemTypes
        {
            get
            {
                // A new list is built on every read, so a caller can change the one it gets
                // without affecting later reads.
                List<int> types = new List<int>();
                types.Add( ActivitySystem );
                types.Add( NotReadyReasonSystem );
                types.Add( AfterCallWorkSystem );
                return types;
            }
        }
    }
}
