using System;
using WCF = Minotra.CCT.WCF;

namespace Minotra.CCT
{
    /// <summary>
    /// Provides information about an IUser event.
    /// </summary>
    [Serializable]
    public class UserStateEventArgs : CCTEventArgs
    {
        private readonly IUser _user;
        private readonly string _id;
        private readonly string _type;
        private readonly ResourceState _newState;
        private readonly ResourceState _prevState;
        private readonly Reason _reason;
        private readonly IUserCapabilities _capabilities;
        private readonly AccessPermissions _newPerms;
        
        /// <summary>
        /// user must be non-null: its ID and type are read here and cached, so later changes to the
        /// user do not alter this event's description.
        /// </summary>
        public UserStateEventArgs(IUser user, ResourceState newState, ResourceState prevState, Reason reason, IUserCapabilities capabilities, AccessPermissions newPerms)
            : base("UserStateChanged")
        {
            _user = user;
            // Snapshot of the ID at event time; UserID returns this copy rather than reading the
            // live user.
            _id = user.UserID;
            _type = user.UserType.ToString();
            _newState = newState;
            _prevState = prevState;
            _reason = reason;
            _capabilities = capabilities;
            _newPerms = newPerms;
        }

        /// <summary>Gets the <see cref="IUser"/> that was involved in the operation.</summary>
        public IUser User
        {
            get { return _user; }
        }

        /// <summary>
        /// Gets the unique ID for the <see cref="IUser"/>.
        /// </summary>
        public string UserID
        {
            get { return _id; }
        }

        /// <summary>
        /// Gets the <see cref="ResourceState"/> that the <see cref="IUser"/> transitioned to.
        /// </summary>
        public ResourceState NewState
        {
            get { return _newState; }
        }

        /// <summary>
        /// Gets the <see cref="ResourceState"/> that the <see cref="IUser"/> transitioned from.
        /// </summary>
        public ResourceState PreviousState
        {
            get { return _prevState; }
        }

        /// <summary>
        /// Gets the <see cref="Reason"/> for the <see cref="IUser"/> resource state change.
        /// </summary>
        public Reason Reason
        {
            get { return _reason; }
        }

        /// <summary>Gets the <see cref="IUserCapabilities"/> for the user at the time of the event.</summary>
        public IUserCapabilities CurrentCapabilities
        {
            get { return _capabilities; }
        }

        /// <summary>
        /// Gets the <see cref="AccessPermissions"/> of the <see cref="IUser"/>.
        /// </summary>
        public AccessPermissions NewPermissions
        {
            get { return _newPerms; }
        }

        /// <summary>
        /// Returns a string that represents the current <see cref="UserStateEventArgs" />.
        /// </summary>
        /// <returns>A string that represents the current <see cref="UserStateEventArgs" />.</returns>
        public override string ToString()
        {
            String result = string.Format("{0} {1}: {2}-->{3}",
                            _type, _id, _prevState, _newState);
            // The reason is appended only when it carries information, e.g. "Agent 1001:
            // NotReady-->Ready (X)".
            if (_reason != Reason.Default)
            {
                result += " (" + _reason + ")";
            }

            // Permissions are always shown, even when None, unlike reason and capabilities.
            result += ", Perms=" + _newPerms;

            if (_capabilities != null)
            {
                result += ", Caps=[" + _capabilities + "]";
            }
            return result;
        }
    }
}
