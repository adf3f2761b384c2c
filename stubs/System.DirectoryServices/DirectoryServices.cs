// A stand-in for Active Directory, in place of System.DirectoryServices: Mono's copy needs an LDAP
// server and doesn't implement Invoke. This keeps the directory in directory.xml in the current
// directory, one Entry element per object, holding its distinguished name (DN) and its attributes.
// Names and values compare without regard to case, as in AD.
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    // Only the scope that Program.cs asks for: the search root and every object below it.
    public enum SearchScope
    {
        Subtree = 2
    }

    public class DirectoryEntry : IDisposable
    {
        private const string directoryFile = "directory.xml";

        internal readonly XDocument directory;
        internal readonly XElement element;

        public DirectoryEntry(string path)
        {
            string dn = Regex.Replace(path, "^LDAP://", "", RegexOptions.IgnoreCase);

            directory = XDocument.Load(directoryFile);
            // Unlike the real DirectoryEntry, which binds only on first use, this stub reads the
            // file and throws for an unknown DN already in the constructor.
            element = FindEntry(directory, dn);

            if (element == null)
            {
                throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
            }
        }

        internal DirectoryEntry(XDocument directory, XElement element)
        {
            this.directory = directory;
            this.element = element;
        }

        internal string DN
        {
            get { return (string)element.Attribute("DN"); }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(element); }
        }

        // Every entry bound from one path shares its document, so this writes all changes so far.
        public void CommitChanges()
        {
            directory.Save(directoryFile);
        }

        public object Invoke(string methodName, params object[] args)
        {
            if (!SameText(methodName, "SetPassword"))
            {
                throw new COMException("Unknown name.", unchecked((int)0x80020006));
            }

            SetAttribute(element, "password", args[0]);
            return null;
        }

        // There is no connection to close.
        public void Dispose()
        {
        }

        internal static bool SameText(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal static XElement FindEntry(XDocument directory, string dn)
        {
            return directory.Root.Elements("Entry").FirstOrDefault(e => SameText((string)e.Attribute("DN"), dn));
        }

        internal static XAttribute FindAttribute(XElement element, string name)
        {
            return element.Attributes().FirstOrDefault(a => SameText(a.Name.LocalName, name));
        }

        // An XML attribute holds one value, so a second value replaces the first.
        internal static void SetAttribute(XElement element, string name, object value)
        {
            XAttribute attribute = FindAttribute(element, name);

            if (attribute == null)
            {
                element.Add(new XAttribute(name, value));
            }
            else
            {
                attribute.SetValue(value);
            }
        }
    }

    public class DirectoryEntries
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            // The object joins the document at once, and a duplicate DN throws here. The real Add
            // creates nothing until CommitChanges on the new entry.
            string dn = name + "," + parent.DN;

            if (DirectoryEntry.FindEntry(parent.directory, dn) != null)
            {
                throw new COMException("The object already exists.", unchecked((int)0x80071392));
            }

            XElement element = new XElement("Entry", new XAttribute("DN", dn), new XAttribute("objectClass", schemaClassName));
            parent.directory.Root.Add(element);
            return new DirectoryEntry(parent.directory, element);
        }

        public void Remove(DirectoryEntry entry)
        {
            // The element leaves the document only when CommitChanges saves it, unlike the real
            // Remove, which deletes on the server at once.
            entry.element.Remove();
        }
    }

    public class PropertyCollection
    {
        private readonly XElement element;

        internal PropertyCollection(XElement element)
        {
            this.element = element;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(element, propertyName); }
        }
    }

    public class PropertyValueCollection
    {
        private readonly XElement element;
        private readonly string name;

        internal PropertyValueCollection(XElement element, string name)
        {
            this.element = element;
            this.name = name;
        }

        public object this[int index]
        {
            // The index is ignored: any index replaces the one stored value.
            set { DirectoryEntry.SetAttribute(element, name, value); }
        }

        public void Add(object value)
        {
            DirectoryEntry.SetAttribute(element, name, value);
        }
    }

    // Program.cs only tests whether FindOne found anything.
    public class SearchResult
    {
    }

    public class DirectorySearcher
    {
        public DirectoryEntry SearchRoot { get; set; }
        public string Filter { get; set; }
        /// <summary>
        /// FindOne ignores this and always searches the root and everything below it.
        /// </summary>
        public SearchScope SearchScope { get; set; }

        public SearchResult FindOne()
        {
            // Only an AND of equality terms is accepted here. Any other LDAP filter form throws,
            // even ones the real searcher supports.
            Match filter = Regex.Match(Filter, @"^\(&(?:\((?<name>[^()=]+)=(?<value>[^()]*)\))+\)$");

            if (!filter.Success)
            {
                throw new ArgumentException("The search filter is invalid.");
            }

            CaptureCollection names = filter.Groups["name"].Captures;
            Regex[] patterns = filter.Groups["value"].Captures.Cast<Capture>().Select(c => ValuePattern(c.Value)).ToArray();

            foreach (XElement entry in SearchRoot.directory.Root.Elements("Entry"))
            {
                string dn = (string)entry.Attribute("DN");
                bool matches = DirectoryEntry.SameText(dn, SearchRoot.DN) ||
                               dn.EndsWith("," + SearchRoot.DN, StringComparison.OrdinalIgnoreCase);

                for (int i = 0; matches && i < names.Count; i++)
                {
                    XAttribute attribute = DirectoryEntry.FindAttribute(entry, names[i].Value);
                    matches = attribute != null && patterns[i].IsMatch(attribute.Value);
                }

                if (matches)
                {
                    return new SearchResult();
                }
            }

            return null;
        }

        // An unescaped '*' matches any text, and each \XX escape stands for one character: Program.cs
        // escapes only ASCII characters.
        private static Regex ValuePattern(string value)
        {
            var parts = value.Split('*').Select(part => Regex.Escape(
                Regex.Replace(part, @"\\([0-9a-fA-F]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString())));

            return new Regex("^" + string.Join(".*", parts) + @"\z", RegexOptions.IgnoreCase);
        }
    }
}
