#pragma warning disable 1591
using System;


namespace Minotra.CCT.WCF
{
    /// <summary>
    /// Represents access permissions which can be granted on a CCT resource.
    /// </summary>
    [Flags]
    [Serializable()]
    public enum CCTResourcePermissions
    {
        /// <summary>
        /// No permissions
        /// </summary>
        None = 0,


        /// <summary>
        /// The resource can be identified as belonging to a certain user
        /// </summary>
        Identify = 1,


        /// <summary>
        /// The resource can be examined in any fashion
        /// </summary>
        Examine = 2,


        /// <summary>
        /// The state of the resource can be listened to (events can be consumed)
        /// </summary>
        Listen = 4,


        /// <summary>
        /// The resource can be controlled (methods can be called, properties can be set)
        /// </summary>
        Control = 8,


        /// <summary>
        /// The resource only allows monitoring, not control
        /// </summary>
        Monitor = CCTResourcePermissions.Identify | CCTResourcePermissions.Examine | CCTResourcePermissions.Listen,


        /// <summary>
        /// Aggregate of all resource permissions
        /// </summary>
        All = 0x0F
    }
}
#pragma warning restore 1591
