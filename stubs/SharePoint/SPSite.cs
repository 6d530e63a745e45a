// Stand-in for SharePoint Server's object model (Microsoft.SharePoint): site collections, webs,
// lists, fields and items over the stand-in farm's store. Not SharePoint's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { InvalidType = -1, GenericList = 100, DocumentLibrary = 101 }

    public enum SPFieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8,
        Number = 9, Currency = 10, URL = 11, Computed = 12, Guid = 14, Calculated = 17, File = 18, User = 20
    }

    [Flags]
    public enum SPBasePermissions : long { EmptyMask = 0, ViewListItems = 1, ManageWeb = 0x40000000, FullMask = 0x7FFFFFFFFFFFFFFF }

    public class SPException : Exception
    {
        public SPException() { }
        public SPException(string message) : base(message) { }
    }

    public sealed class SPSecurity
    {
        public delegate void CodeToRunElevated();

        [ThreadStatic] internal static bool Elevated;

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            bool was = Elevated;
            Elevated = true;
            try { secureCode(); }
            finally { Elevated = was; }
        }
    }

    public class SPUser
    {
        readonly string name; readonly bool admin;
        internal SPUser(string name, bool admin) { this.name = name; this.admin = admin; }
        public string LoginName { get { return name; } }
        public bool IsSiteAdmin { get { return admin; } }
    }

    public class SPSite : IDisposable
    {
        internal readonly SiteData Data;
        bool disposed;

        public SPSite(string requestUrl) { Data = FarmStore.Current.FindSite(requestUrl); }
        internal SPSite(SiteData data) { Data = data; }

        public Guid ID { get { return Data.Id; } }
        public string Url { get { return Data.Url; } }
        public bool AllowUnsafeUpdates { get; set; }
        public SPWeb RootWeb { get { return OpenWeb(); } }

        /// <summary>A disposed site collection has closed its webs, the context's web included.</summary>
        public SPWeb OpenWeb()
        {
            if (disposed) throw new ObjectDisposedException("SPSite", "The site collection object has been disposed.");
            return new SPWeb(Data.RootWeb);
        }
        /// <summary>
        /// Only the root web is listed, since this stub keeps one web per site collection.
        /// </summary>
        public IEnumerable<SPWeb> AllWebs { get { return new List<SPWeb> { RootWeb }; } }
        public SPFeatureCollection Features { get { return new SPFeatureCollection(Data.Features, this); } }
        public void Dispose() { disposed = true; }
    }

    public class SPWeb : IDisposable
    {
        internal readonly WebData Data;
        internal SPWeb(WebData data) { Data = data; }

        public Guid ID { get { return Data.Id; } }
        public string Title { get { return Data.Title; } }
        public string Url { get { return Data.Site.Url; } }
        public SPSite Site { get { return new SPSite(Data.Site); } }
        public bool AllowUnsafeUpdates { get; set; }
        public SPListCollection Lists { get { return new SPListCollection(this); } }

        public SPUser CurrentUser
        {
            get
            {
                UserData user = FarmStore.Current.User;
                // Elevation here is a per-thread flag, so it makes the current user an admin on
                // any web, even one opened before elevating. In SharePoint, only objects created
                // inside the elevated code run as the elevated account.
                return new SPUser(user.Name, SPSecurity.Elevated || user.FarmAdministrator);
            }
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            // The mask is ignored: the answer is true only when elevated or for a farm
            // administrator, whereas SharePoint checks the requested permissions.
            return SPSecurity.Elevated || FarmStore.Current.User.FarmAdministrator;
        }

        public void Update() { FarmStore.Current.Save(); }
        public void Dispose() { }
    }

    public class SPListCollection : IEnumerable
    {
        readonly SPWeb web;
        internal SPListCollection(SPWeb web) { this.web = web; }

        List<ListData> Snapshot { get { lock (FarmStore.Sync) return web.Data.Lists.ToList(); } }

        public int Count { get { return Snapshot.Count; } }

        public SPList this[string strListName]
        {
            get
            {
                ListData data = Snapshot.FirstOrDefault(l => string.Equals(l.Title, strListName, StringComparison.OrdinalIgnoreCase));
                if (data == null) throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + web.Url + "'.");
                return new SPList(data, web);
            }
        }

        public SPList this[Guid uniqueID]
        {
            get
            {
                ListData data = Snapshot.FirstOrDefault(l => l.Id == uniqueID);
                if (data == null) throw new SPException("List does not exist.");
                return new SPList(data, web);
            }
        }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            lock (FarmStore.Sync)
            {
                if (web.Data.Lists.Any(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)))
                    throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
                var list = new ListData { Id = Guid.NewGuid(), Title = title, Description = description, Template = (int)templateType };
                list.Fields.Add(BuiltIn(SPBuiltInFieldId.ID, "ID", "ID", SPFieldType.Counter, false));
                list.Fields.Add(BuiltIn(SPBuiltInFieldId.Title, "Title", "Title", SPFieldType.Text, templateType != SPListTemplateType.DocumentLibrary));
                if (templateType == SPListTemplateType.DocumentLibrary)
                    list.Fields.Add(BuiltIn(SPBuiltInFieldId.FileLeafRef, "FileLeafRef", "Name", SPFieldType.File, true));
                list.Fields.Add(BuiltIn(SPBuiltInFieldId.Created, "Created", "Created", SPFieldType.DateTime, false));
                list.Fields.Add(BuiltIn(SPBuiltInFieldId.Modified, "Modified", "Modified", SPFieldType.DateTime, false));
                web.Data.Lists.Add(list);
                FarmStore.Current.Save();
                return list.Id;
            }
        }

        static FieldData BuiltIn(Guid id, string internalName, string title, SPFieldType type, bool required)
        {
            return new FieldData { Id = id, InternalName = internalName, Title = title, Type = type, Required = required };
        }

        public void Delete(Guid uniqueID)
        {
            lock (FarmStore.Sync)
            {
                web.Data.Lists.RemoveAll(l => l.Id == uniqueID);
                FarmStore.Current.Save();
            }
        }

        public IEnumerator GetEnumerator() { return Snapshot.Select(l => new SPList(l, web)).ToList().GetEnumerator(); }
    }

    public class SPList
    {
        internal readonly ListData Data;
        readonly SPWeb web;
        bool hidden;
        internal SPList(ListData data, SPWeb web) { Data = data; this.web = web; hidden = data.Hidden; }

        public Guid ID { get { return Data.Id; } }
        public string Title { get { return Data.Title; } }
        public string Description { get { return Data.Description; } }
        public SPListTemplateType BaseTemplate { get { return (SPListTemplateType)Data.Template; } }
        public bool Hidden { get { return hidden; } set { hidden = value; } }
        public SPWeb ParentWeb { get { return web; } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(this); } }
        public SPListItemCollection Items { get { lock (FarmStore.Sync) return new SPListItemCollection(this, Data.Items.ToList()); } }
        public SPEventReceiverDefinitionCollection EventReceivers { get { return new SPEventReceiverDefinitionCollection(this); } }

        public SPListItemCollection GetItems(SPQuery query)
        {
            Func<ItemData, bool> matches = query.Matcher(this);
            lock (FarmStore.Sync)
                return new SPListItemCollection(this, Data.Items.Where(matches).ToList());
        }

        public void Update()
        {
            lock (FarmStore.Sync)
            {
                Data.Hidden = hidden;
                FarmStore.Current.Save();
            }
        }

        internal FieldData FindField(string name)
        {
            return Data.Fields.FirstOrDefault(f => f.InternalName == name) ?? Data.Fields.FirstOrDefault(f => f.Title == name);
        }

        /// <summary>The field by internal name or title; SharePoint's ArgumentException when there is none.</summary>
        internal FieldData Field(string name)
        {
            FieldData field;
            lock (FarmStore.Sync) field = FindField(name);
            if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
            return field;
        }
    }

    public class SPField
    {
        internal readonly FieldData Data;
        internal SPField(FieldData data) { Data = data; }
        public Guid Id { get { return Data.Id; } }
        public string InternalName { get { return Data.InternalName; } }
        public string Title { get { return Data.Title; } }
        public SPFieldType Type { get { return Data.Type; } }
        public bool Hidden { get { return Data.Hidden; } }
        public bool Required { get { return Data.Required; } }
        public string AuthoringInfo { get { return ""; } }
    }

    public class SPFieldCollection : IEnumerable
    {
        readonly SPList list;
        internal SPFieldCollection(SPList list) { this.list = list; }

        public SPField this[string strDisplayName]
        {
            get { return new SPField(list.Field(strDisplayName)); }
        }

        public bool ContainsField(string strName) { lock (FarmStore.Sync) return list.FindField(strName) != null; }

        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            lock (FarmStore.Sync)
            {
                if (list.FindField(strDisplayName) != null)
                    throw new SPException("A duplicate field name \"" + strDisplayName + "\" was found.");
                list.Data.Fields.Add(new FieldData { Id = Guid.NewGuid(), InternalName = strDisplayName, Title = strDisplayName, Type = type, Required = bRequired });
                FarmStore.Current.Save();
                return strDisplayName;
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (FarmStore.Sync) return list.Data.Fields.Select(f => new SPField(f)).ToList().GetEnumerator();
        }
    }

    public static class SPBuiltInFieldId
    {
        public static readonly Guid ID = new Guid("0b0c7a5e-0000-4000-8000-000000000001");
        public static readonly Guid Title = new Guid("0b0c7a5e-0000-4000-8000-000000000002");
        public static readonly Guid FileLeafRef = new Guid("0b0c7a5e-0000-4000-8000-000000000003");
        public static readonly Guid Created = new Guid("0b0c7a5e-0000-4000-8000-000000000004");
        public static readonly Guid Modified = new Guid("0b0c7a5e-0000-4000-8000-000000000005");

        public static bool Contains(Guid fid) { return fid == ID || fid == Title || fid == FileLeafRef || fid == Created || fid == Modified; }
    }

    public class SPQuery
    {
        public string Query { get; set; }

        /// <summary>The one CAML form the parts write: Where / Eq / FieldRef / Value, read once per query.</summary>
        internal Func<ItemData, bool> Matcher(SPList list)
        {
            if (string.IsNullOrEmpty(Query)) return item => true;
            // Only a Where holding a single Eq is read here; any other CAML fails when parsed,
            // unlike SharePoint, which accepts the full query language.
            var eq = System.Xml.Linq.XElement.Parse("<Query>" + Query + "</Query>").Element("Where").Element("Eq");
            FieldData field;
            lock (FarmStore.Sync) field = list.FindField((string)eq.Element("FieldRef").Attribute("Name"));
            string wanted = eq.Element("Value").Value;
            return item =>
            {
                object value;
                if (field == null || !item.Values.TryGetValue(field.InternalName, out value)) value = null;
                return Convert.ToString(value) == wanted;
            };
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        readonly SPList list;
        readonly List<ItemData> items;
        internal SPListItemCollection(SPList list, List<ItemData> items) { this.list = list; this.items = items; }

        public int Count { get { return items.Count; } }
        public SPListItem this[int index] { get { return new SPListItem(list, items[index]); } }
        public SPListItem Add() { return new SPListItem(list, null); }

        public void Delete(int index)
        {
            new SPListItem(list, items[index]).Delete();
            items.RemoveAt(index);
        }

        public IEnumerator GetEnumerator() { return items.Select(i => new SPListItem(list, i)).ToList().GetEnumerator(); }
    }

    public class SPListItem
    {
        readonly SPList list;
        ItemData data;
        readonly Dictionary<string, object> values;
        readonly Hashtable properties = new Hashtable();

        internal SPListItem(SPList list, ItemData data)
        {
            this.list = list;
            this.data = data;
            lock (FarmStore.Sync) values = data == null ? new Dictionary<string, object>() : new Dictionary<string, object>(data.Values);
        }

        public int ID { get { return data == null ? 0 : data.Id; } }
        public SPList ParentList { get { return list; } }
        public Hashtable Properties { get { return properties; } }

        public string Name
        {
            get
            {
                object name;
                values.TryGetValue(list.BaseTemplate == SPListTemplateType.DocumentLibrary ? "FileLeafRef" : "Title", out name);
                return Convert.ToString(name);
            }
        }

        public object this[string fieldName]
        {
            get
            {
                FieldData field = list.Field(fieldName);
                if (field.InternalName == "ID") return ID;
                object value;
                return values.TryGetValue(field.InternalName, out value) ? value : null;
            }
            set
            {
                FieldData field = list.Field(fieldName);
                values[field.InternalName] = Coerce(field.Type, value);
            }
        }

        static object Coerce(SPFieldType type, object value)
        {
            // An empty text is kept as no value at all, for every field type.
            if (value == null || (value is string && (string)value == "")) return null;
            switch (type)
            {
                case SPFieldType.Boolean:
                    if (value is string) return (string)value == "1" || bool.Parse((string)value);
                    return Convert.ToBoolean(value);
                case SPFieldType.Number:
                case SPFieldType.Currency: return Convert.ToDouble(value);
                case SPFieldType.Integer: return Convert.ToInt32(value);
                case SPFieldType.DateTime: return Convert.ToDateTime(value);
                default: return Convert.ToString(value);
            }
        }

        public void Update() { Save(true); }

        public void SystemUpdate(bool incrementListItemVersion) { Save(false); }

        void Save(bool touch)
        {
            SPEventReceiverType eventType;
            lock (FarmStore.Sync)
            {
                DateTime now = DateTime.Now;
                if (touch || data == null) values["Modified"] = now;
                if (data == null)
                {
                    values["Created"] = now;
                    data = new ItemData { Id = list.Data.NextId++ };
                    list.Data.Items.Add(data);
                    eventType = SPEventReceiverType.ItemAdded;
                }
                else
                {
                    if (!list.Data.Items.Contains(data)) throw new SPException("Item does not exist. It may have been deleted by another user.");
                    eventType = SPEventReceiverType.ItemUpdated;
                }
                data.Values = new Dictionary<string, object>(values);
                FarmStore.Current.Save();
            }
            SPItemEventReceiver.Fire(list, this, eventType);
        }

        public void Delete()
        {
            lock (FarmStore.Sync)
            {
                list.Data.Items.Remove(data);
                FarmStore.Current.Save();
            }
        }
    }
}
