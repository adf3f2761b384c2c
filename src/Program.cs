/*
 * A command-line tool that edits the local COM+ catalog: args[0] is "remove" or "setIdentity" and
 * args[1] names an application. Main checks the arguments, walks the Applications collection to
 * the first name match, and either removes that application or makes it run under a domain login.
 * For setIdentity without a password, CreateAccountIfNotExist looks the login up in Active
 * Directory and, if it is absent, creates and enables it with a password from GeneratePassword,
 * which it returns through a ref parameter. Main then makes sure the "Server Account" role exists
 * and holds the Local System account, and sets Identity and Password.
 */
using System;
using System.Text;
using COMAdmin;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.DirectoryServices;

namespace mod_com
{
    class Program
    {
        /// <summary>
        /// Parsed form of args[0]; EUnknown is set only on the path that exits.
        /// </summary>
        private enum Commands
        {
            EUnknown,
            ERemove,
            ESetIdentity
        };

        /// <summary>
        /// The switch in Main matches command words case-sensitively, so "Remove" is rejected.
        /// </summary>
        private const string cmdRemove      = "remove";
        private const string cmdSetIdentity = "setIdentity";

        /// <summary>
        /// Name of the COM+ role that setIdentity finds or creates in the target application.
        /// </summary>
        private const string roleName       = "Server Account";

        /// <summary>
        /// Writes msg in red to standard error and then restores the earlier foreground color, so
        /// later console output keeps the user's color.
        /// </summary>
        static void PrintErrText(string msg)
        {
            ConsoleColor c = Console.ForegroundColor;

            Console.ForegroundColor = ConsoleColor.Red;

            // Flushed, not disposed: disposing would close the process's error stream, and a second
            // message in the same run would then throw.
            Console.Error.WriteLine(msg);
            Console.Error.Flush();

            Console.ForegroundColor = c;
        }

        /// <summary>
        /// Returns a value in [minValue, maxValue) by reading four random bytes as an unsigned
        /// integer and reducing it modulo the range width. For example, the range 48..58 has width
        /// 10, so 43 gives 48 + 3 = 51. maxValue must exceed minValue, because a zero width makes
        /// the modulo throw.
        /// </summary>
        static int NextRandom(RandomNumberGenerator rng, int minValue, int maxValue)
        {
            byte[] bytes = new byte[4];
            rng.GetBytes(bytes);
            uint value = BitConverter.ToUInt32(bytes, 0);
            return minValue + (int)(value % (uint)(maxValue - minValue));
        }

        /// <summary>
        /// Escapes each character that has meaning in an LDAP search filter as a backslash and two
        /// hex digits, so "a*b" becomes "a\2ab" and matches literally instead of as a wildcard.
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            StringBuilder sb = new StringBuilder();

            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*':  sb.Append("\\2a"); break;
                    case '(':  sb.Append("\\28"); break;
                    case ')':  sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default:   sb.Append(ch);     break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds a 20-character password. The first three positions are one digit, one uppercase
        /// and one lowercase ASCII letter, so each class appears at least once, and the other 17
        /// each come from a class picked at random.
        /// </summary>
        static string GeneratePassword()
        {
            RandomNumberGenerator random = RandomNumberGenerator.Create();
            String passwordString = "";

            // 48..57 is '0'..'9', 65..90 is 'A'..'Z' and 97..122 is 'a'..'z'; the upper bounds
            // passed in are exclusive.
            passwordString += (char)NextRandom(random, 48, 58);  // one number
            passwordString += (char)NextRandom(random, 65, 91);  // uppercase
            passwordString += (char)NextRandom(random, 97, 123);  // lowercase

            for (int i = 0; i < 17; i++)
            {
                // r is 1, 2 or 3, which picks digit, uppercase or lowercase with equal chance.
                int r = NextRandom(random, 1, 4);

                if (r == 1)
                {
                    passwordString += (char)NextRandom(random, 48, 58);  // another number
                }
                else if (r == 2)
                {
                    passwordString += (char)NextRandom(random, 65, 91);  // uppercase
                }
                else
                {
                    passwordString += (char)NextRandom(random, 97, 123);  // lowercase
                }
            }

            return passwordString;
        }

        static void CreateAccountIfNotExist(String aLogin, ref String aPwd)
        {
            // Main has already checked for a backslash, so index 1 exists; any parts after a
            // second backslash are ignored.
            String[] loginParts = aLogin.Split('\\');
            String domain = loginParts[0];
            String userName = loginParts[1];
            String principalName = userName + "@" + domain;

            // Each dot in the domain starts a new DC component, so the domain part must be the
            // dotted DNS name.
            String adsPath = "LDAP://CN=Users,DC=" + domain.Replace(".", ",DC=");

            try
            {
                using (DirectoryEntry adRoot = new DirectoryEntry(adsPath))
                {
                    DirectoryEntries adChildEntries = adRoot.Children;

                    // Searches the whole subtree under CN=Users by sAMAccountName; a match there
                    // means no account is added.
                    DirectorySearcher searcher = new DirectorySearcher();
                    searcher.SearchRoot = adRoot;
                    searcher.Filter = "(&(objectClass=user)(sAMAccountName=" +
                                      EscapeLdapFilterValue(userName) + "))";
                    searcher.SearchScope = SearchScope.Subtree;

                    if (searcher.FindOne() == null)
                    {
                        // Committing the parent writes the new object before its attributes are
                        // set and committed one at a time below.
                        using (DirectoryEntry account = adChildEntries.Add("CN=" + userName, "user"))
                        {
                            adRoot.CommitChanges();

                            // Add mandatory attribute sAMAccountName and commit this change to the Active Directory. 
                            try
                            {
                                account.Properties["sAMAccountName"].Add(userName);
                                account.CommitChanges();

                                // Add user principal name attribute and commit this information for user.
                                account.Properties["userPrincipalName"].Add(principalName);
                                account.CommitChanges();

                                // Set the initial password. 
                                if (aPwd == null)
                                {
                                    aPwd = GeneratePassword();
                                }

                                // The enable step below runs only if SetPassword and its commit
                                // did not throw.
                                account.Invoke("SetPassword", aPwd);
                                account.CommitChanges();

                                // Enable the user by setting an appropriate value for the userAccountControl attribute.
                                account.Properties["userAccountControl"][0] = 0x0200 | 0x10000;
                                account.CommitChanges();
                            }
                            catch (Exception e)
                            {
                                // Removes the half-built entry so a rerun does not find a user
                                // without a known password, and clears aPwd so Main stops with an
                                // error.
                                PrintErrText(String.Format("Error: {0}", e.Message));
                                adChildEntries.Remove(account);
                                adRoot.CommitChanges();
                                aPwd = null;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors when binding to or searching the directory are only reported, and Main's
                // null check on the password decides what happens next.
                PrintErrText(String.Format("Error: {0}", e.Message));
            }
        }

        /// <summary>
        /// Usage is command application [login [password]], where login and password apply only to
        /// setIdentity. Environment.Exit does not return, so code after each check runs only with
        /// valid input.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                PrintErrText(String.Format("Error: command is not entered"));
                Environment.Exit(1);
            }
            else if (args.Length == 1)
            {
                PrintErrText(String.Format("Error: application name is not entered"));
                Environment.Exit(1);
            }

            String command = args[0];
            String applicationName = args[1];

            String identity = null;
            String pwd = null;

            Commands theCommand;

            switch (command)
            {
                case cmdRemove:
                    theCommand = Commands.ERemove;
                    break;

                case cmdSetIdentity:
                    // setIdentity needs at least the login; the password in args[3] is optional.
                    if (args.Length < 3)
                    {
                        PrintErrText(String.Format("Error: login and/or password are not entered"));
                        Environment.Exit(1);
                    }

                    theCommand = Commands.ESetIdentity;

                    identity = args[2];
                    if (!identity.Contains("\\"))
                    {
                        PrintErrText(String.Format("Error: login format is not correct, must be \"DOMAIN\\User name\""));
                        Environment.Exit(1);
                    }

                    // Without args[3], pwd stays null and Main later tries to create the account
                    // with a generated password.
                    if (args.Length > 3)
                    {
                        pwd = args[3];
                    }
                    break;

                default:
                    // Assigned only to satisfy definite assignment, since the process exits right
                    // after.
                    theCommand = Commands.EUnknown;
                    PrintErrText(String.Format("Error: command '{0}' is not valid", command));
                    Environment.Exit(1);
                    break;
            }

            try
            {
                COMAdminCatalogClass catalog = new COMAdminCatalogClass();
                // Populate loads the applications from the catalog before they are enumerated.
                COMAdminCatalogCollection applications = (COMAdminCatalogCollection)catalog.GetCollection("Applications");

                applications.Populate();

                bool bFound = false;

                for (int i = 0; i < applications.Count; i++)
                {
                    COMAdminCatalogObject application = (COMAdminCatalogObject)applications[i];

                    // Names are compared exactly, and only the first match is changed because the
                    // loop breaks after saving.
                    if (applicationName == (string)application.get_Value("Name"))
                    {
                        if (theCommand == Commands.ERemove)
                        {
                            // The removal takes effect only when SaveChanges runs below.
                            applications.Remove(i);
                        }
                        else if (theCommand == Commands.ESetIdentity)
                        {
                            if (pwd == null)
                            {
                                // Account creation is tried only when no password was given; with
                                // a password, the login is used without any directory lookup.
                                CreateAccountIfNotExist(identity, ref pwd);
                            }

                            // pwd is still null here if the account already existed, creation
                            // failed or the directory could not be searched.
                            if (pwd == null)
                            {
                                PrintErrText(String.Format("Error: Account password is not set"));
                                Environment.Exit(1);
                            }

                            // Roles belong to this application, so the collection is opened with
                            // the application's Key.
                            COMAdminCatalogCollection roles = (COMAdminCatalogCollection)applications.GetCollection("Roles", application.Key);
                            roles.Populate();

                            COMAdminCatalogObject theRole = null;

                            // The loop does not stop at a match, so if several roles share the
                            // name, the last one wins.
                            foreach (COMAdminCatalogObject role in roles)
                            {
                                if (roleName == (string)role.get_Value("Name"))
                                {
                                    theRole = role;
                                }
                            }

                            // Not found, add
                            if (theRole == null)
                            {
                                // The new role is saved before its UsersInRole collection is
                                // opened through its Key.
                                theRole = (COMAdminCatalogObject)roles.Add();
                                theRole.set_Value("Name", roleName);
                                roles.SaveChanges();
                            }

                            // Local System account always exists and can be translated in a user role name
                            WellKnownSidType sid = WellKnownSidType.LocalSystemSid;
                            SecurityIdentifier sidLocal = new SecurityIdentifier(sid, null);
                            // Translating the well-known SID gives the account name as this
                            // machine spells it, which can differ by system language.
                            NTAccount nt = (NTAccount)sidLocal.Translate(typeof(NTAccount));
                            String userInRoleName = nt.Value;

                            COMAdminCatalogCollection users = (COMAdminCatalogCollection)roles.GetCollection("UsersInRole", theRole.Key);
                            users.Populate();

                            COMAdminCatalogObject theUser = null;

                            // Matches the "User" value exactly; as with roles, the last match
                            // wins, and a user is added only when none matched.
                            foreach (COMAdminCatalogObject user in users)
                            {
                                if (userInRoleName == (string)user.get_Value("User"))
                                {
                                    theUser = user;
                                }
                            }

                            // Not found, add
                            if (theUser == null)
                            {
                                theUser = (COMAdminCatalogObject)users.Add();
                                theUser.set_Value("User", userInRoleName);
                                users.SaveChanges();
                            }

                            // Identity and Password are set on the catalog object and written by
                            // applications.SaveChanges below.
                            application.set_Value("Identity", identity);
                            application.set_Value("Password", pwd);
                        }

                        applications.SaveChanges();
                        bFound = true;
                        break;
                    }
                }

                // Also reached when the catalog holds no applications at all.
                if (!bFound)
                {
                    PrintErrText(String.Format("Error: application '{0}' is not found", applicationName));
                    Environment.Exit(1);
                }
            }
            catch (COMException e)
            {
                // The process exit code is the COM error code; exceptions of other types are not
                // caught here.
                PrintErrText(String.Format("Error: {0}", e.Message));
                Environment.Exit(e.ErrorCode);
            }
        }
    }
}
