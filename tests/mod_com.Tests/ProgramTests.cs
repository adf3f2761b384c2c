/*
 * Runs the built mod_com.exe as a child process under mono, then checks its exit code, its
 * standard error and the catalog.xml and directory.xml it leaves behind. The constructor seeds a
 * fresh temporary folder with two applications, Shop and Billing, and one existing user, alice.
 * Run makes that folder the working directory, so the relative file names the program's COM+ and
 * directory classes load resolve there. Dispose deletes the folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace mod_com.Tests
{
    // Each test runs the built mod_com.exe under mono in a folder of its own, which holds the
    // stand-ins' catalog.xml and directory.xml.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Five ".." steps climb from the test output folder to the folder holding src, so moving
        /// the test project or changing its output layout breaks this path.
        /// </summary>
        private static readonly string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../../src/bin/Debug/net48/mod_com.exe"));

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and cannot
        /// see files written by another.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("mod_com").FullName;

        public ProgramTests()
        {
            Write("catalog.xml", "<Catalog><Applications Name=\"Shop\" /><Applications Name=\"Billing\" /></Catalog>");
            Write("directory.xml", "<Directory><Entry DN=\"CN=Users,DC=corp,DC=local\" objectClass=\"container\" />" +
                  "<Entry DN=\"CN=alice,CN=Users,DC=corp,DC=local\" objectClass=\"user\" sAMAccountName=\"alice\" /></Directory>");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(folder, name), text);
        }

        private string Read(string name)
        {
            return File.ReadAllText(Path.Combine(folder, name));
        }

        private XElement Application(string name)
        {
            return XDocument.Parse(Read("catalog.xml")).Root.Elements("Applications").Single(a => (string)a.Attribute("Name") == name);
        }

        private XElement Account(string name)
        {
            return XDocument.Parse(Read("directory.xml")).Root.Elements("Entry")
                .SingleOrDefault(e => (string)e.Attribute("DN") == "CN=" + name + ",CN=Users,DC=corp,DC=local");
        }

        private (int exit, string error) Run(params string[] args)
        {
            // Only standard error is redirected; standard output goes to the test runner's console
            // and is not checked.
            ProcessStartInfo start = new ProcessStartInfo("mono") { WorkingDirectory = folder, RedirectStandardError = true };
            start.ArgumentList.Add(exe);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            using (Process process = Process.Start(start))
            {
                // Standard error is read to the end before WaitForExit, because waiting first can
                // hang once the child fills the pipe buffer.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, error);
            }
        }

        [Fact]
        public void RemoveTakesOutOnlyThatApplication()
        {
            Assert.Equal(0, Run("remove", "Shop").exit);

            Assert.Equal(new[] { "Billing" }, XDocument.Parse(Read("catalog.xml")).Root.Elements().Select(a => (string)a.Attribute("Name")));
        }

        [Fact]
        public void SetIdentityWithPasswordAddsRoleAndLocalSystemOnce()
        {
            // Running the same command twice checks that the role and its member are added once,
            // not again on the second run.
            Assert.Equal(0, Run("setIdentity", "Shop", "CORP\\svc", "secret").exit);
            Assert.Equal(0, Run("setIdentity", "Shop", "CORP\\svc", "secret").exit);

            XElement shop = Application("Shop");
            Assert.Equal("CORP\\svc", (string)shop.Attribute("Identity"));
            Assert.Equal("secret", (string)shop.Attribute("Password"));
            XElement role = Assert.Single(shop.Elements("Roles"));
            Assert.Equal("Server Account", (string)role.Attribute("Name"));
            Assert.Equal("NT AUTHORITY\\SYSTEM", (string)Assert.Single(role.Elements("UsersInRole")).Attribute("User"));
        }

        /// <summary>
        /// Each case expects exit code 1, exactly that message plus a newline on standard error,
        /// and a catalog.xml that is byte-for-byte unchanged. The first case passes no arguments at
        /// all.
        /// </summary>
        [Theory]
        [InlineData("Error: command is not entered")]
        [InlineData("Error: application name is not entered", "remove")]
        [InlineData("Error: command 'add' is not valid", "add", "Shop")]
        [InlineData("Error: login and/or password are not entered", "setIdentity", "Shop")]
        [InlineData("Error: login format is not correct, must be \"DOMAIN\\User name\"", "setIdentity", "Shop", "svc", "secret")]
        [InlineData("Error: application 'Shop2' is not found", "remove", "Shop2")]
        public void ChecksExitWithOne(string message, params string[] args)
        {
            string before = Read("catalog.xml");

            Assert.Equal((1, message + "\n"), Run(args));
            Assert.Equal(before, Read("catalog.xml"));
        }

        [Fact]
        public void UnreadableCatalogGivesItsHResult()
        {
            // An unclosed root element makes XDocument.Load throw XmlException, which
            // GetCollection turns into a COMException.
            Write("catalog.xml", "<Catalog>");

            // COMADMIN_E_REGDB_NOTOPEN is 0x80110473; Linux keeps its low byte.
            Assert.Equal((0x73, "Error: The COM+ registry database is not open.\n"), Run("remove", "Shop"));
        }

        [Fact]
        public void SetIdentityWithoutPasswordCreatesTheAccount()
        {
            Assert.Equal(0, Run("setIdentity", "Shop", "corp.local\\svc").exit);

            // The DN the Account helper looks for, CN=svc,CN=Users,DC=corp,DC=local, shows that
            // the domain part "corp.local" is split at its dots into DC components.
            XElement account = Account("svc");
            Assert.Equal("svc", (string)account.Attribute("sAMAccountName"));
            Assert.Equal("svc@corp.local", (string)account.Attribute("userPrincipalName"));
            Assert.Equal("66048", (string)account.Attribute("userAccountControl"));
            string password = (string)account.Attribute("password");
            // The lookaheads require at least one digit, one upper-case and one lower-case letter
            // among exactly 20 ASCII letters and digits.
            Assert.Matches("^(?=.*[0-9])(?=.*[A-Z])(?=.*[a-z])[0-9A-Za-z]{20}$", password);
            Assert.Equal("corp.local\\svc", (string)Application("Shop").Attribute("Identity"));
            // The generated password is written both to the account and to the application, so
            // both must hold the same value.
            Assert.Equal(password, (string)Application("Shop").Attribute("Password"));
        }

        [Fact]
        public void ExistingAccountLeavesCatalogUnchanged()
        {
            string before = Read("catalog.xml");

            // "ALICE" still finds the seeded "alice", because the directory search ignores case in
            // the value pattern, so the program reports an existing account and leaves the catalog
            // untouched.
            Assert.Equal((1, "Error: Account password is not set\n"), Run("setIdentity", "Shop", "corp.local\\ALICE"));
            Assert.Equal(before, Read("catalog.xml"));
        }

        [Fact]
        public void WildcardInUserNameIsTakenLiterally()
        {
            // If "*" were passed unescaped, the filter would match "alice"; the account is only
            // created if the program escapes it, so that the search for a literal "a*" finds
            // nothing.
            Assert.Equal(0, Run("setIdentity", "Shop", "corp.local\\a*").exit);

            Assert.Equal("a*", (string)Account("a*").Attribute("sAMAccountName"));
        }

        [Fact]
        public void UnknownDomainReportsTheDirectoryError()
        {
            // The seeded directory holds nothing under DC=other,DC=local, so the lookup fails with
            // the directory's message. The test expects that message followed by the password
            // error and exit code 1.
            Assert.Equal((1, "Error: There is no such object on the server.\nError: Account password is not set\n"),
                         Run("setIdentity", "Shop", "other.local\\svc"));
        }
    }
}
