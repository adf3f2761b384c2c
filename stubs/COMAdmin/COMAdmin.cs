// A stand-in for the COM+ Admin type library (COMAdmin), which works on the Windows COM+ catalog.
// There is no COM here, so this keeps the catalog in catalog.xml in the current directory: element
// names are collection names, attributes are property values, and a child collection nests inside
// its parent object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace COMAdmin
{
    public class COMAdminCatalogClass
    {
        internal const string catalogFile = "catalog.xml";

        // COMADMIN_E_REGDB_NOTOPEN, as the real catalog fails when its database can't be opened
        private const int regDbNotOpen = unchecked((int)0x80110473);

        public object GetCollection(string name)
        {
            XDocument catalog;

            try
            {
                catalog = XDocument.Load(catalogFile);
            }
            catch (Exception e) when (e is IOException || e is XmlException)
            {
                throw new COMException("The COM+ registry database is not open.", regDbNotOpen);
            }

            return new COMAdminCatalogCollection(catalog, catalog.Root, name);
        }
    }

    public class COMAdminCatalogCollection : IEnumerable
    {
        private readonly XDocument catalog;
        private readonly XElement parent;
        private readonly string name;
        private List<COMAdminCatalogObject> items = new List<COMAdminCatalogObject>();

        internal COMAdminCatalogCollection(XDocument catalog, XElement parent, string name)
        {
            this.catalog = catalog;
            this.parent = parent;
            this.name = name;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public object this[int index]
        {
            get { return items[index]; }
        }

        public void Populate()
        {
            items = parent.Elements(name).Select(e => new COMAdminCatalogObject(e)).ToList();
        }

        public object Add()
        {
            COMAdminCatalogObject item = new COMAdminCatalogObject(new XElement(name));

            parent.Add(item.element);
            items.Add(item);
            return item;
        }

        public void Remove(int index)
        {
            items[index].element.Remove();
            items.RemoveAt(index);
        }

        // All collections of one GetCollection share its document, so this writes every change made
        // through them so far.
        public int SaveChanges()
        {
            catalog.Save(COMAdminCatalogClass.catalogFile);
            return 0;
        }

        public object GetCollection(string name, object key)
        {
            return new COMAdminCatalogCollection(catalog, (XElement)key, name);
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class COMAdminCatalogObject
    {
        internal readonly XElement element;

        internal COMAdminCatalogObject(XElement element)
        {
            this.element = element;
        }

        // The object's own element is its key: GetCollection finds the child collection in it.
        public object Key
        {
            get { return element; }
        }

        public object get_Value(string name)
        {
            return (string)element.Attribute(name);
        }

        public void set_Value(string name, object value)
        {
            element.SetAttributeValue(name, value);
        }
    }
}
