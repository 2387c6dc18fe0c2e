using System;

namespace Minotra.CCT
{
    /// <summary>
    /// Security Levels
    /// </summary>
    [Obsolete("CCT connections are always encrypted.")]
    public enum CCTSecurityLevel
    {
        /// <summary>
        /// No
        /// </summary>
        None, 
        /// <summary>
        /// Clear
        /// </summary>
        Clear, 
        /// <summary>
        /// Signed
        /// </summary>
        Signed, 
        /// <summary>
        /// Encrypted
        /// </summary>
        Encrypted
    }
}
