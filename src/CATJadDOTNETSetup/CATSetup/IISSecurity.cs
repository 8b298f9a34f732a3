/*
 * Chooses and checks how a setup run secures access: no security, Windows security, or an LDAP
 * directory. validateParameters reads a mode word and, for LDAP, seven more values, prints them,
 * then binds to the directory and runs one user search and one group search to prove the settings
 * work. Those values stay in private fields that storeLdapConfiguration later writes into a
 * settings repository, so storing has effect only after validateParameters has accepted the ldap
 * mode. Directory failures arrive as COM error codes, which the table built in the constructor
 * turns into a readable name and message.
 */
using System;
using com.ms.vjsharp.lang;
using com.quavanex.catjsystem;
using System.Collections.Specialized;
using com.quavanex.catjsystem.catjsypo;
using System.Collections;
using System.DirectoryServices;
using System.Text;
using System.Runtime.InteropServices;
using com.quavanex.catjsystem.catjsyenv;

namespace com.quavanex.catjadministration.catjaddotnetsetup
{
    public class IISSecurity
    {
        /// <summary>
        /// Prefix that marks an encoded password; a value without it is taken as plain text.
        /// </summary>
        private const string xor = "{xor}";
        /// <summary>
        /// True for the windows and ldap modes and by default from the constructor; only the "none"
        /// mode clears it.
        /// </summary>
        private bool _isSecured;
        /// <summary>
        /// Stays true unless the ldap mode is chosen; "none" does not touch it, so it only has
        /// meaning when _isSecured is true.
        /// </summary>
        private bool _isWindowsSecured;
        private string _ldapHostnPort;
        private string _baseDN;
        private string _admin;
        private string _password;
        private string _userFilter;
        private string _groupDN;
        private string _groupFilter;
        /// <summary>
        /// Maps a COM error code to a three-element array {LDAP name, system error name, message};
        /// a code with no entry looks up as null.
        /// </summary>
        private Hashtable LdapErrors;

        public virtual bool isSecured()
        {
            return _isSecured;
        }

        public virtual bool isWindowsSecured()
        {
            return _isWindowsSecured;
        }

        /// <summary>
        /// Returns plain values unchanged; otherwise Base64-decodes the text after the prefix and
        /// XORs every byte with one fixed key.
        /// </summary>
        private static string decodeXOR(string encodedPassword)
        {
            // The length check comes first so that a value shorter than the prefix returns as-is.
            if ((((StringImpl.length(encodedPassword) < StringImpl.length(xor))
                        || (!StringImpl.startsWith(encodedPassword, xor)))))
            {
                return encodedPassword;
            }
            // Invalid Base64 throws FormatException here, and since validateParameters calls this
            // outside any try block, the exception leaves validateParameters.
            byte[] decodedBytes = Convert.FromBase64String(StringImpl.substring(encodedPassword, StringImpl.length(xor)));
            sbyte[] xoredBytes;
            int i;
            xoredBytes = new sbyte[decodedBytes.Length];
            for (i = 0; (i < decodedBytes.Length); i++)
            {
                // XOR with the same key is its own inverse, so encoding and decoding use this same
                // step.
                xoredBytes[i] = (sbyte)((decodedBytes[i] ^ 0x5F));
            }
            return (StringImpl.createString(xoredBytes));
        }

        /// <summary>
        /// Returns 0 when the mode is accepted (and, for ldap, both searches ran), 1 for an unknown
        /// mode or a wrong parameter count, and 2 when the user search or either directory
        /// connection fails.
        /// </summary>
        public virtual int validateParameters(StringCollection parms)
        {
            // An empty list returns 0 and leaves the constructor defaults, which select Windows
            // security.
            if (parms.Count <= 0)
            {
                return 0;
            }
            // Returns before any LDAP field is set, so storeLdapConfiguration later does nothing.
            if (StringImpl.equals(parms[0], "none"))
            {
                _isSecured = false;
                return 0;
            }
            if (StringImpl.equals(parms[0], "windows"))
            {
                _isSecured = true;
                _isWindowsSecured = true;
                return 0;
            }
            // Only this mode continues past the mode check; any other word returns 1 at once.
            if (StringImpl.equals(parms[0], "ldap"))
            {
                _isSecured = true;
                _isWindowsSecured = false;
            }
            else
            {
                return 1;
            }

            // Needs ldap hostname:port base_DN admin_account password user_filter group_base_DN group_filter  

            if (parms.Count != 8)
            {
                return 1;
            }

            _ldapHostnPort = parms[1];
            _baseDN = parms[2];
            _admin = parms[3];
            // Only the password passes through decodeXOR; it is kept decoded and is not printed
            // below.
            _password = decodeXOR(parms[4]);
            _userFilter = parms[5];
            _groupDN = parms[6];
            _groupFilter = parms[7];

            System.Console.Out.WriteLine("*** LDAP settings ***");
            System.Console.Out.WriteLine("Host name and port " + _ldapHostnPort);
            System.Console.Out.WriteLine("User base distinguished name " + _baseDN);
            System.Console.Out.WriteLine("User filter " + _userFilter);
            System.Console.Out.WriteLine("Group base distinguished name " + _groupDN);
            System.Console.Out.WriteLine("Group filter " + _groupFilter);
            System.Console.Out.WriteLine("Server userId " + _admin);

            System.Console.Out.WriteLine("*** LDAP settings verification ***");

            DirectoryEntry myLdapConnection = new DirectoryEntry("LDAP://" + _ldapHostnPort + "/" + _baseDN, _admin, _password, AuthenticationTypes.ServerBind);
            DirectorySearcher search = new DirectorySearcher();
            // A subtree scope finds matching users at any depth below the base DN, not only its
            // direct children.
            search.SearchScope = SearchScope.Subtree;
            search.SearchRoot = myLdapConnection;

            // Every "%v" marker in the filter becomes "*" so the search matches all users. For
            // example, "(uid=%v)": the marker is found at 5, "(uid=" and "*" are appended, j moves
            // to 7, the next search returns -1 and ")" is appended, which gives "(uid=*)".
            StringBuilder sb = new StringBuilder();
            int j = 0;
            int i = 0;
            while (i != -1)
            {
                i = _userFilter.IndexOf("%v", j);
                if (i != -1)
                {
                    sb.Append(_userFilter.Substring(j, (i) - (j)));
                    sb.Append('*');
                    // Skips the two marker characters so the scan continues after them.
                    j = i + 2;
                }
                else
                {
                    // Appends the tail after the last marker, or the whole filter if it has none;
                    // i is now -1, so the loop ends.
                    sb.Append(_userFilter.Substring(j));
                }
            }

            search.Filter = sb.ToString();
            SearchResultCollection resultCol = null;
            try
            {
                // Zero users counts as a failed configuration and returns 2, unlike the group
                // search.
                resultCol = search.FindAll();
                int count = resultCol.Count;
                if (count <= 0)
                {
                    System.Console.Error.WriteLine("Error : no user can be retrieved through \"" + _userFilter);
                    return (2);
                }
                System.Console.Out.WriteLine(count + " user(s) retrieved through given user filter ");

            }
            catch (COMException e)
            {
                // The code is looked up in LdapErrors; an unknown code falls back to printing the
                // raw number and the full exception.
                int errorCode = e.ErrorCode;
                string[] LdapError = ((string[])(LdapErrors[errorCode]));
                if ((LdapError == null))
                {
                    System.Console.Error.WriteLine("Invalid LDAP configuration : errorCode = " + errorCode);
                    System.Console.Error.WriteLine(e.ToString());
                }
                else
                {
                    // Prints element 0 (the LDAP name) and element 2 (the message) of the table
                    // entry.
                    System.Console.Error.WriteLine("Invalid LDAP configuration (" + LdapError[0] + ") : " + LdapError[2]);
                }
                return (2);
            }
            catch (ArgumentException e)
            {
                // Reports only the exception message, without the stack trace.
                System.Console.Error.WriteLine("Invalid LDAP configuration : " + e.Message);
                return (2);
            }
            catch (Exception e)
            {
                // Any other failure also returns 2, with the full exception text.
                System.Console.Error.WriteLine("Invalid LDAP configuration : ");
                System.Console.Error.WriteLine(e.ToString());
                return (2);
            }

            // The second search starts from the group base DN but reuses the host, admin account
            // and password from the user search.
            myLdapConnection = new DirectoryEntry("LDAP://" + _ldapHostnPort + "/" + _groupDN, _admin, _password, AuthenticationTypes.ServerBind);
            search = new DirectorySearcher();
            search.SearchScope = SearchScope.Subtree;
            search.SearchRoot = myLdapConnection;

            // Applies the same "%v" to "*" substitution to the group filter.
            sb = new StringBuilder();
            j = 0;
            i = 0;
            while (i != -1)
            {
                i = _groupFilter.IndexOf("%v", j);
                if (i != -1)
                {
                    sb.Append(_groupFilter.Substring(j, (i) - (j)));
                    sb.Append('*');
                    j = i + 2;
                }
                else
                {
                    sb.Append(_groupFilter.Substring(j));
                }
            }

            search.Filter = sb.ToString();

            try
            {
                resultCol = search.FindAll();
                int count = resultCol.Count;
                // Zero groups is only a warning: the method still goes on to print the verified
                // banner and return 0.
                if ((count <= 0))
                {
                    System.Console.Error.WriteLine("Warning : no group can be retrieved through \"" + _groupFilter);
                }
                else
                {
                    System.Console.Out.WriteLine(count + " group(s) retrieved through given group filter ");
                }
            }
            catch (COMException e)
            {
                // The handlers match the user-search ones; the word "group" in each message shows
                // which stage failed.
                int errorCode = e.ErrorCode;
                string[] LdapError = ((string[])(LdapErrors[errorCode]));
                if ((LdapError == null))
                {
                    System.Console.Error.WriteLine("Invalid LDAP group configuration : errorCode = " + errorCode);
                    System.Console.Error.WriteLine(e.ToString());
                }
                else
                {
                    System.Console.Error.WriteLine("Invalid LDAP group configuration (" + LdapError[0] + ") : " + LdapError[2]);
                }
                return (2);
            }
            catch (ArgumentException e)
            {
                System.Console.Error.WriteLine("Invalid LDAP group configuration : " + e.Message);
                return (2);
            }
            catch (Exception e)
            {
                System.Console.Error.WriteLine("Invalid LDAP group configuration : ");
                System.Console.Error.WriteLine(e.ToString());
                return (2);
            }

            System.Console.Out.WriteLine("*** LDAP settings verified ***");

            // Reached only after the user search found at least one entry and the group search did
            // not throw.
            return 0;
        }

        /// <summary>
        /// Writes the LDAP values held from validateParameters into two settings repositories; it
        /// does nothing unless the ldap mode was accepted.
        /// </summary>
        public virtual void storeLdapConfiguration(CATEnvironment iEnvironment)
        {
            // Both conditions together hold only after the ldap branch of validateParameters ran;
            // the non-short-circuit & gives the same result here as &&.
            if (_isSecured & (!_isWindowsSecured))
            {
                System.Console.Out.WriteLine("*** Store LDAP settings into database ***");
                CATSetting mysettings = new CATSetting(iEnvironment, true);
                // Removes any existing SSO driver entry before registering LDAP, then saves that
                // repository before the LDAP values are written.
                CATPO.removeDriver(mysettings, "SSO");
                CATPO.setDriver(mysettings, "SSO", "LDAP");
                mysettings.saveRepo("CATPOManager");

                System.String ldapRepo = "PO_LDAP_SSO";
                mysettings.setString(ldapRepo, "Server", _ldapHostnPort);
                mysettings.setString(ldapRepo, "User", _admin);
                // Stores the decoded password, not the "{xor}" form given on the command line.
                mysettings.setString(ldapRepo, "Password", _password);
                mysettings.setString(ldapRepo, "RootDN", _baseDN);
                mysettings.setString(ldapRepo, "GroupRootDN", _groupDN);
                mysettings.setString(ldapRepo, "UserFilter", _userFilter);
                mysettings.setString(ldapRepo, "GroupFilter", _groupFilter);
                // The attribute names below are fixed values, not taken from the parameters.
                mysettings.setString(ldapRepo, "UserLoginAttr", "uid");
                mysettings.setString(ldapRepo, "UserNameAttr", "cn");
                mysettings.setString(ldapRepo, "GroupNameAttr", "cn");
                mysettings.setString(ldapRepo, "GroupMemberAttr", "member;uniqueMember");
                mysettings.setString(ldapRepo, "Attributes", "mail");
                mysettings.setInt(ldapRepo, "CacheTimeout", 3600);
                // The LDAP repository is saved once, after every value has been set.
                mysettings.saveRepo(ldapRepo);
            }

        }

        /// <summary>
        /// Defaults select Windows security, so callers that pass no parameters still get a
        /// secured, Windows-based setup.
        /// </summary>
        public IISSecurity()
        {
            _isSecured = true;
            _isWindowsSecured = true;
            LdapErrors = new Hashtable();
            // Hashtable.Add throws on a duplicate key; the catch prints the error, and entries
            // added before it stay in the table while later codes look up as null.
            try
            {
                // Each entry is keyed by the int value of COMException.ErrorCode and holds the
                // LDAP name, the system error name and a message, in that order.
                LdapErrors.Add(-2147024891,
                    new string[] { "LDAP_INSUFFICIENT_RIGHTS", "ERROR_ACCESS_DENIED", "User has insufficient access rights." });
                LdapErrors.Add(-2147024888,
                    new string[] { "LDAP_NO_MEMORY", "ERROR_NOT_ENOUGH_MEMORY", "System is out of memory." });
                LdapErrors.Add(-2147024865,
                    new string[] { "LDAP_OTHER", "ERROR_GEN_FAILURE", "Unknown error." });
                LdapErrors.Add(-2147024662,
                    new string[] { "LDAP_MORE_RESULTS_TO_RETURN", "ERROR_MORE_DATA", "More results are to be returned." });
                LdapErrors.Add(-2147023673,
                    new string[] { "LDAP_USER_CANCELLED", "ERROR_CANCELLED", "User cancelled the operation." });
                LdapErrors.Add(-2147023671,
                    new string[] { "LDAP_CONNECT_ERROR", "ERROR_CONNECTION_REFUSED", "Cannot establish the connection." });
                LdapErrors.Add(-2147023570,
                    new string[] { "LDAP_INVALID_CREDENTIALS", "ERROR_LOGON_FAILURE", "Supplied credential is invalid." });
                LdapErrors.Add(-2147023436,
                    new string[] { "LDAP_TIMEOUT", "ERROR_TIMEOUT", "Search timed out." });
                LdapErrors.Add(-2147019886,
                    new string[] { "LDAP_ALREADY_EXISTS", "ERROR_OBJECT_ALREADY_EXISTS", "Object already exists." });
                LdapErrors.Add(-2147016694,
                    new string[] { "LDAP_NO_SUCH_ATTRIBUTE", "ERROR_DS_NO_ATTRIBUTE_OR_VALUE", "Requested attribute does not exist." });
                LdapErrors.Add(-2147016693,
                    new string[] { "LDAP_INVALID_SYNTAX", "ERROR_DS_INVALID_ATTRIBUTE_SYNTAX", "Syntax is invalid." });
                LdapErrors.Add(-2147016692,
                    new string[] { "LDAP_UNDEFINED_TYPE", "ERROR_DS_ATTRIBUTE_TYPE_UNDEFINED", "Type not defined." });
                LdapErrors.Add(-2147016691,
                    new string[] { "LDAP_ATTRIBUTE_OR_VALUE_EXISTS", "ERROR_DS_ATTRIBUTE_OR_VALUE_EXISTS", "Attribute exists or the value has been assigned." });
                LdapErrors.Add(-2147016690, new string[] { "LDAP_BUSY", "ERROR_DS_BUSY", "Server is busy." });
                LdapErrors.Add(-2147016689, new string[] { "LDAP_UNAVAILABLE", "ERROR_DS_UNAVAILABLE", "Server is not available." });
                LdapErrors.Add(-2147016684,
                    new string[] { "LDAP_OBJECT_CLASS_VIOLATION", "ERROR_DS_OBJ_CLASS_VIOLATION", "Object class violation." });
                LdapErrors.Add(-2147016683,
                    new string[] { "LDAP_NOT_ALLOWED_ON_NONLEAF", "ERROR_DS_CANT_ON_NON_LEAF", "Operation is not allowed on a non- leaf object." });
                LdapErrors.Add(-2147016682,
                    new string[] { "LDAP_NOT_ALLOWED_ON_RDN", "ERROR_DS_CANT_ON_RDN", "Operation is not allowed on an RDN." });
                LdapErrors.Add(-2147016681,
                    new string[] { "LDAP_NO_OBJECT_CLASS_MODS", "ERROR_DS_CANT_MOD_OBJ_CLASS", "Cannot modify object class." });
                LdapErrors.Add(-2147016672,
                    new string[] { "LDAP_OPERATIONS_ERROR", "ERROR_DS_OPERATIONS_ERROR", "Operation error occurred." });
                LdapErrors.Add(-2147016671,
                    new string[] { "LDAP_PROTOCOL_ERROR", "ERROR_DS_PROTOCOL_ERROR", "Protocol error occurred." });
                LdapErrors.Add(-2147016670,
                    new string[] { "LDAP_TIMELIMIT_EXCEEDED", "ERROR_DS_TIMELIMIT_EXCEEDED", "Exceeded time limit." });
                LdapErrors.Add(-2147016669,
                    new string[] { "LDAP_SIZELIMIT_EXCEEDED", "ERROR_DS_SIZELIMIT_EXCEEDED", "Exceeded size limit." });
                LdapErrors.Add(-2147016668,
                    new string[] { "LDAP_ADMIN_LIMIT_EXCEEDED", "ERROR_DS_ADMIN_LIMIT_EXCEEDED", "Exceeded administration limit on the server." });
                LdapErrors.Add(-2147016667, new string[] { "LDAP_COMPARE_FALSE", "ERROR_DS_COMPARE_FALSE", "Compare yielded FALSE." });
                LdapErrors.Add(-2147016666, new string[] { "LDAP_COMPARE_TRUE", "ERROR_DS_COMPARE_TRUE", "Compare yielded TRUE." });
                LdapErrors.Add(-2147016665,
                    new string[] { "LDAP_AUTH_METHOD_NOT_SUPPORTED", "ERROR_DS_AUTH_METHOD_NOT_SUPPORTED", "The authentication method is not supported." });
                LdapErrors.Add(-2147016664,
                    new string[] { "LDAP_STRONG_AUTH_REQUIRED", "ERROR_DS_STRONG_AUTH_REQUIRED", "Strong authentication is required." });
                LdapErrors.Add(-2147016663,
                    new string[] { "LDAP_INAPPROPRIATE_AUTH", "ERROR_DS_INAPPROPRIATE_AUTH", "Authentication is inappropriate." });
                LdapErrors.Add(-2147016662,
                    new string[] { "LDAP_AUTH_UNKNOWN", "ERROR_DS_AUTH_UNKNOWN", "Unknown authentication error occurred." });
                LdapErrors.Add(-2147016661, new string[] { "LDAP_REFERRAL", "ERROR_DS_REFERRAL", "Cannot resolve referral." });
                LdapErrors.Add(-2147016660,
                    new string[] { "LDAP_UNAVAILABLE_CRIT_EXTENSION", "ERROR_DS_UNAVAILABLE_CRIT_EXTENSION", "Critical extension is unavailable." });
                LdapErrors.Add(-2147016659,
                    new string[] { "LDAP_CONFIDENTIALITY_REQUIRED", "ERROR_DS_CONFIDENTIALITY_REQUIRED", "Confidentiality is required." });
                LdapErrors.Add(-2147016658,
                    new string[] { "LDAP_INAPPROPRIATE_MATCHING", "ERROR_DS_INAPPROPRIATE_MATCHING", "There was an inappropriate matching." });
                LdapErrors.Add(-2147016657,
                    new string[] { "LDAP_CONSTRAINT_VIOLATION", "ERROR_DS_CONSTRAINT_VIOLATION", "There was a constrain violation." });
                LdapErrors.Add(-2147016656,
                    new string[] { "LDAP_NO_SUCH_OBJECT", "ERROR_DS_NO_SUCH_OBJECT", "Object does not exist." });
                LdapErrors.Add(-2147016655, new string[] { "LDAP_ALIAS_PROBLEM", "ERROR_DS_ALIAS_PROBLEM", "Alias is invalid." });
                LdapErrors.Add(-2147016654,
                    new string[] { "LDAP_INVALID_DN_SYNTAX", "ERROR_DS_INVALID_DN_SYNTAX", "Distinguished name has an invalid syntax." });
                LdapErrors.Add(-2147016653, new string[] { "LDAP_IS_LEAF", "ERROR_DS_IS_LEAF", "The object is a leaf." });
                LdapErrors.Add(-2147016652,
                    new string[] { "LDAP_ALIAS_DEREF_PROBLEM", "ERROR_DS_ALIAS_DEREF_PROBLEM", "Cannot dereference the alias." });
                LdapErrors.Add(-2147016651,
                    new string[] { "LDAP_UNWILLING_TO_PERFORM", "ERROR_DS_UNWILLING_TO_PERFORM", "Server cannot perform operation." });
                LdapErrors.Add(-2147016650, new string[] { "LDAP_LOOP_DETECT", "ERROR_DS_LOOP_DETECT", "Loop was detected." });
                LdapErrors.Add(-2147016649,
                    new string[] { "LDAP_NAMING_VIOLATION", "ERROR_DS_NAMING_VIOLATION", "There was a naming violation." });
                LdapErrors.Add(-2147016648,
                    new string[] { "LDAP_RESULTS_TOO_LARGE", "ERROR_DS_OBJECT_RESULTS_TOO_LARGE", "Results set is too large." });
                LdapErrors.Add(-2147016647,
                    new string[] { "LDAP_AFFECTS_MULTIPLE_DSAS", "ERROR_DS_AFFECTS_MULTIPLE_DSAS", "Multiple directory service agents are affected." });
                LdapErrors.Add(-2147016646,
                    new string[] { "LDAP_SERVER_DOWN", "ERROR_DS_SERVER_DOWN", "Cannot contact the LDAP server." });
                LdapErrors.Add(-2147016645, new string[] { "LDAP_LOCAL_ERROR", "ERROR_DS_LOCAL_ERROR", "Local error occurred." });
                LdapErrors.Add(-2147016644, new string[] { "LDAP_ENCODING_ERROR", "ERROR_DS_ENCODING_ERROR", "Encoding error occurred." });
                LdapErrors.Add(-2147016643, new string[] { "LDAP_DECODING_ERROR", "ERROR_DS_DECODING_ERROR", "Decoding error occurred." });
                LdapErrors.Add(-2147016642, new string[] { "LDAP_FILTER_ERROR", "ERROR_DS_FILTER_UNKNOWN", "The search filter is bad." });
                LdapErrors.Add(-2147016641,
                    new string[] { "LDAP_PARAM_ERROR", "ERROR_DS_PARAM_ERROR", "A bad parameter was passed to a function." });
                LdapErrors.Add(-2147016640,
                    new string[] { "LDAP_NOT_SUPPORTED", "ERROR_DS_NOT_SUPPORTED", "Feature not supported." });
                LdapErrors.Add(-2147016639,
                    new string[] { "LDAP_NO_RESULTS_RETURNED", "ERROR_DS_NO_RESULTS_RETURNED", "Results are not returned." });
                LdapErrors.Add(-2147016638,
                    new string[] { "LDAP_CONTROL_NOT_FOUND", "ERROR_DS_CONTROL_NOT_FOUND", "Control was not found." });
                LdapErrors.Add(-2147016637, new string[] { "LDAP_CLIENT_LOOP", "ERROR_DS_CLIENT_LOOP", "Client loop was detected." });
                LdapErrors.Add(-2147016636,
                    new string[] { "LDAP_REFERRAL_LIMIT_EXCEEDED", "ERROR_DS_REFERRAL_LIMIT_EXCEEDED", "Exceeded referral limit." });
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine(e.ToString());
            }
        }
    }
}
