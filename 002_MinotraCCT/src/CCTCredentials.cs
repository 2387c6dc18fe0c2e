using System;

namespace Minotra.CCT
{
    /// <summary>
    /// Container for credentials to be used when logging into the CCT server.
    /// </summary>
    public class CCTCredentials
    {
        private string _userid;
        private string _domain;
        private string _password;
        /// <summary>
        /// Defaults to true so the parameterless constructor yields single sign-on credentials.
        /// </summary>
        private bool _sso = true;

        /// <summary>
        /// Creates an empty CCTCredentials instance, which defaults to SingleSignOn.
        /// </summary>
        public CCTCredentials()
        {
        }

        /// <summary>
        /// Creates a CCTCredentials instance and populates it with the specified credential values.
        /// </summary>
        /// <remarks>
        /// An unpopulated password is denoted with an empty string "".
        /// </remarks>
        /// <exception cref="ArgumentNullException">
        /// If userid, domain or password is null.
        /// </exception>
        public CCTCredentials(string userid, string domain, string password)
        {
            if (userid == null) {
                throw new ArgumentNullException("userid");
            }
            if (domain == null) {
                throw new ArgumentNullException("domain");
            }
            if (password == null) {
                throw new ArgumentNullException("password");
            }

            _userid = userid;
            _domain = domain;
            _password = password;
            _sso = false;
        }

        /// <summary>
        /// Indicates whether single sign-on credentials are to be used to login to CCT server.
        /// </summary>
        /// <remarks>
        /// Getting the property returns a boolean whether the CCTCredentials value is
        /// user-provided or is the result of single sign-on.
        /// </remarks>
        public bool IsSingleSignOn
        {
            get { return _sso; }
        }

        /// <summary>
        /// Gets the User ID used to login to CCT server.
        /// </summary>
        /// <remarks>
        /// UserID will return null when single sign-on is used.
        /// </remarks>
        public string UserID
        {
            // The stored values are kept while single sign-on is on, so switching back with
            // SetWindowsUser restores the previous password.
            get { return _sso ? null : _userid; }
        }

        /// <summary>
        /// Gets the name of the domain of the user logging in to CCT server.
        /// </summary>
        /// <remarks>
        /// Domain will return null when single sign-on is used.
        /// </remarks>
        public string Domain
        {
            get { return _sso ? null : _domain; }
        }

        /// <summary>
        /// Gets/sets the password used to login to CCT server.
        /// </summary>
        /// <remarks>
        /// When single sign-on is used, the returned Password is null.
        /// </remarks>
        /// <exception cref="ArgumentNullException">
        /// If setting the value to null.
        /// </exception>
        public string Password
        {
            get { return _sso ? null : _password; }
            // Setting the password does not turn off single sign-on; the getter keeps returning
            // null until SetWindowsUser is called.
            set
            {
                if (value == null) {
                    throw new ArgumentNullException("value", "The value of the Password property cannot be set to null.");
                }
                else {
                    _password = value;
                }
            }
        }

        /// <summary>
        /// Sets the CCTCredentials class to use single sign-on logon for authentication.
        /// </summary>
        /// <remarks>
        /// This is an alternative to setting LoginFlags.SingleSignOn in the login call.
        /// </remarks>
        public void SetSingleSignOn()
        {
            // Stored user id, domain and password are retained and only hidden by the getters.
            _sso = true;
        }

        /// <summary>
        /// Populate the CCTCredentials with Windows user domain credentials.
        /// </summary>
        /// <param name="userid">The Windows user id.</param>
        /// <param name="domain">The Windows domain.</param>
        /// <exception cref="ArgumentNullException">
        /// If userid or domain is null.
        /// </exception>
        /// <remarks>
        /// This is an alternative to directly modifying the UserID, Password, and Domain
        ///  properties.
        /// </remarks>
        public void SetWindowsUser(string userid, string domain)
        {
            if (userid == null) {
                throw new ArgumentNullException("userid");
            }
            if (domain == null) {
                throw new ArgumentNullException("domain");
            }

            _sso = false;
            _userid = userid;
            _domain = domain;
            // A password set earlier is kept; only a never-set password becomes "", matching the
            // empty-string convention for an unpopulated password.
            if (_password == null) {
                _password = "";
            }
        }

    } // end class CCTCredentials
}
