using System;
using WCF = Minotra.CCT.WCF;

namespace Minotra.CCT
{
    /// <summary>
    /// Provides information about an IUser event.
    /// </summary>
    [Serializable]
    public class UserPropertyEventArgs : CCTEventArgs
    {
        private readonly IUser _user;
        private readonly UserProperty _property;
        private readonly IAgentCapabilities _capabilities;

        /// <summary>
        /// Any argument may be null. ToString checks only capabilities, and formats a null user or
        /// property as empty text.
        /// </summary>
        public UserPropertyEventArgs(IUser user, UserProperty changedProperty, IAgentCapabilities capabilities) : base("UserPropertyChanged")
        {
            _user = user;
            _property = changedProperty;
            _capabilities = capabilities;
        }

        /// <summary>Gets the <see cref="IUser"/> that was involved in the operation.</summary>
        public IUser Sender
        {
            get { return _user; }
        }
       
        /// <summary>Gets the <see cref="UserProperty"/> that was changed.</summary>
        public UserProperty ChangedProperty
        {
            get { return _property; }
        }

        /// <summary>Gets the <see cref="IAgentCapabilities"/> for the agent at the time of the event.</summary>
        public IAgentCapabilities CurrentCapabilities
        {
            get { return _capabilities; }
        }

        /// <summary>
        /// Returns a string that represents the current <see cref="UserPropertyEventArgs" />.
        /// </summary>
        /// <returns>A string that represents the current <see cref="UserPropertyEventArgs" />.</returns>
        public override string ToString()
        {
            // Capabilities are optional; without them the "Caps=[...]" suffix is left out of the
            // description.
            if (_capabilities == null)
            {
                return string.Format("{0}: Property Changed: {1}", _user, _property);
            }
            return string.Format("{0}: Property Changed: {1} Caps=[{2}]",
                            _user, _property, _capabilities);
        }
    }
}
