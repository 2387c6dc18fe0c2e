using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text;
using WCF = Minotra.CCT.WCF;

namespace Minotra.CCT
{
    /// <summary>
    /// Represents an asynchronous notification issued by the server, typically to indicate a change in state of an IUser.
    /// </summary>
    /// <remarks>
    /// <para>
    /// UserNotifications are predefined by the server. The application cannot alter the notification type or the message text.
    /// </para>
    /// <para>
    /// UserNotification messages may also contain tokens that provide further information about the event. A token is an arbitrary data
    /// value that may be relevant to a particular notification. For example, the <see cref="NotificationCode.ForceNotReady"/> notification may be
    /// issued by a supervisor to indicate that they issued a force-not-ready to the agent. This notification may include a token that contains
    /// that DN of the supervisor.
    /// </para>
    /// </remarks>
    [Serializable]
    public class UserNotification
    {
        /// <summary>
        /// A code that identifies the type of notification message being issued.
        /// </summary>
        /// <seealso cref="NotificationCode"/>
        private int _code;

        /// <summary>
        /// A unique string that represents the notification event. A Text message is human-readable.
        /// </summary>
        private string _text = string.Empty;

        /// <summary>
        /// A set of values that can, used in addition to the Text attribute to describe the notification in detail.
        /// </summary>
        private ReadOnlyCollection<string> _tokens;

        /// <summary>
        /// Initializes a new instance of the UserNotification class for exposure to the test suite; mocking framework.
        /// </summary>
        /// <param name="code">The notification code.</param>
        /// <param name="text">The notification message.</param>
        /// <param name="tokens">The tokens accompanying the notification.</param>
        public UserNotification(int code, string text, ReadOnlyCollection<string> tokens)
        {
            // The tokens collection is stored as given, not copied, and may be null; ToString
            // allows for a null Tokens.
            _code = code;
            _text = text;
            _tokens = tokens;
        }

        /// <summary>
        /// Initializes a new instance of the UserNotification class using WCF types.
        /// </summary>
        /// <param name="wcfNotification">The WCF notification to copy.</param>
        private UserNotification(WCF.CCTUserNotification wcfNotification)
        {
            // Caller guarantees wcfNotification is non-null; Create is the only path that reaches
            // here and checks it first.
            _code = wcfNotification.Code;
            _text = wcfNotification.Text;

            // Copies the WCF token array so later changes to the wire object do not show through
            // Tokens. A null Tokens array on the wire would throw here.
            List<string> tempTokens = new List<string>(wcfNotification.Tokens);
            _tokens = tempTokens.AsReadOnly();
        }

        /// <summary>
        /// Creates a UserNotification object.
        /// </summary>
        /// <param name="wcfNotification">The WCF notification to copy.</param>
        /// <returns>The new UserNotification, or null if the WCF notification is null.</returns>
        internal static UserNotification Create(WCF.CCTUserNotification wcfNotification)
        {
            // A null WCF notification maps to a null result instead of an exception, so callers
            // must check the return value.
            if (wcfNotification == null)
            {
                return null;
            }
            return new UserNotification(wcfNotification);
        }

        /// <summary>
        /// Gets the numeric notification code for this notification.
        /// </summary>
        /// <remarks>
        /// Notification codes are in the range 1-999.  Codes in the range 1-99 are
        /// reserved for use by CCT, and assume a fixed meaning as listed under
        /// <see cref="NotificationCode"/>.  Codes in the range 100-999 are reserved for
        /// use by client applications.
        /// </remarks>
        public int Code
        {
            get { return _code; }
        }

        /// <summary>
        /// Gets the human-readable notification message.
        /// </summary>
        public string Text
        {
            get { return _text; }
        }

        /// <summary>
        /// Get the collection of tokens accompanying the notification.
        /// </summary>
        /// <remarks>
        /// Tokens are additional string tokens that CCT may use to provide information
        /// about the user notification, for example, a <see cref="ISupervisor.ForceNotReady"/>
        /// notification may include a token for the DN of the supervisor that issued the
        /// force-not-ready.
        /// </remarks>
        public ReadOnlyCollection<string> Tokens
        {
            get { return _tokens; }
        }

        /// <summary>
        /// Returns a string description of the UserNotification.
        /// </summary>
        /// <returns>
        /// A System.String representation of the object.
        /// </returns>
        public override string ToString()
        {
            StringBuilder buff = new StringBuilder();

            // Example: code 3 with text "Supervisor" gives "ForceNotReady (3): Supervisor".
            buff.AppendFormat("{0} ({1}): {2}", NotificationCode.ToText(Code), Code, Text);

            // Tokens may be null when built through the public constructor; in that case the token
            // list is omitted entirely.
            if (Tokens != null)
            {
                buff.Append("   Tokens=[");
                int count = 0;
                foreach (string token in Tokens)
                {
                    // Comma goes before every token except the first, so two tokens "a","b" give
                    // "[a,b]" with no trailing comma.
                    if (count++ != 0)
                    {
                        buff.Append(",");
                    }
                    buff.Append(token);
                }
                buff.Append("]");
            }
            return buff.ToString();
        }
    }
}
