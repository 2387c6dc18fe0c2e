using System.Collections.Generic;

namespace Minotra.CCT
{
    /// <summary>
    /// Codes that may be delivered to a user via a <see cref="UserNotification"/> object.
    /// </summary>
    public static class NotificationCode
    {
        /// <summary>Indicates that no notification is being delivered.</summary>
        public const int None = 0;
        /// <summary>Indicates that the user has been forced to log off by a supervisor or server component.</summary>
        public const int ForceLogOff = 1;
        /// <summary>Indicates that the user has been forced Ready by a supervisor or server component.</summary>
        public const int ForceReady = 2;
        /// <summary>Indicates that the user has been forced Not Ready by a supervisor or server component.</summary>
        public const int ForceNotReady = 3;

        /// <summary>
        /// Built on first call to ToText rather than at type load. Two threads racing here may each
        /// build a table; either result is equivalent, so the last assignment wins harmlessly.
        /// </summary>
        private static Dictionary<int, string> _codeTable;
        public static string ToText(int code)
        {
            _codeTable = _codeTable ?? new Dictionary<int, string>
            {
                { None, "None"},
                { ForceLogOff, "ForceLogOff"},
                { ForceReady, "ForceReady"},
                { ForceNotReady, "ForceNotReady"}
            };

            string value;
            // Codes outside the table, including client-defined ones, render as "unknown" rather
            // than throwing.
            return _codeTable.TryGetValue(code, out value) ? value : "unknown";
        }
    }
}
