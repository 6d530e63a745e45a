// Stand-in for SharePoint Server: the farm's configuration and content databases, kept in one
// XML file in the farm's data folder, and the timer service. Not SharePoint's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    internal class ServerData { public Guid Id; public string Name; public bool Local; }
    internal class UserData { public string Name; public bool FarmAdministrator; }

    internal class SiteData
    {
        public Guid Id; public string Url; public bool IsAdministration; public WebData RootWeb;
        public List<Guid> Features = new List<Guid>();
    }

    internal class WebData
    {
        public Guid Id; public string Title; public SiteData Site;
        public List<ListData> Lists = new List<ListData>();
    }

    internal class ListData
    {
        public Guid Id; public string Title; public string Description; public int Template; public bool Hidden;
        public int NextId = 1;
        public List<FieldData> Fields = new List<FieldData>();
        public List<ItemData> Items = new List<ItemData>();
        public List<ReceiverData> Receivers = new List<ReceiverData>();
    }

    internal class FieldData
    {
        public Guid Id; public string InternalName; public string Title; public SPFieldType Type;
        public bool Required; public bool Hidden;
    }

    internal class ItemData { public int Id; public Dictionary<string, object> Values = new Dictionary<string, object>(); }

    internal class ReceiverData
    {
        public Guid Id; public string Name; public string Assembly; public string Class;
        public SPEventReceiverType Type; public int SequenceNumber; public SPEventReceiverSynchronization Synchronization;
    }

    /// <summary>One farm per process: its settings, its saved state and its timer service.</summary>
    internal class FarmStore
    {
        public static readonly object Sync = new object();
        static FarmStore current;

        public string DataFolder;
        public string Hive;
        public Guid FarmId;
        public List<ServerData> Servers = new List<ServerData>();
        public List<UserData> Users = new List<UserData>();
        public string CurrentUser;
        public SiteData Administration;
        public SiteData Content;
        public List<SPJobDefinition> Jobs = new List<SPJobDefinition>();
        public List<Guid> FarmFeatures = new List<Guid>();
        public Hashtable Properties = new Hashtable();
        Timer timer;
        readonly Dictionary<Guid, DateTime> nextRuns = new Dictionary<Guid, DateTime>();
        bool loading;

        public static FarmStore Current
        {
            get
            {
                lock (Sync)
                {
                    if (current == null)
                    {
                        string folder = Environment.GetEnvironmentVariable("SPFARM_DATA");
                        if (string.IsNullOrEmpty(folder))
                            throw new InvalidOperationException("No farm: set SPFARM_DATA to the farm's data folder.");
                        Open(folder);
                    }
                    return current;
                }
            }
        }

        public static void Open(string dataFolder)
        {
            lock (Sync)
            {
                Close();
                var store = new FarmStore();
                current = store;
                try { store.Load(Path.GetFullPath(dataFolder)); }
                catch { current = null; throw; }
                store.timer = new Timer(delegate { store.Tick(); }, null, 1000, 1000);
            }
        }

        public static void Close()
        {
            lock (Sync)
            {
                if (current != null && current.timer != null)
                    current.timer.Dispose();
                current = null;
            }
        }

        public string StatePath { get { return Path.Combine(DataFolder, "database.xml"); } }

        void Load(string folder)
        {
            DataFolder = folder;
            XElement settings = XElement.Load(Path.Combine(folder, "settings.xml"));
            FarmId = new Guid((string)settings.Attribute("Id"));
            Hive = Path.Combine(folder, (string)settings.Attribute("Hive") ?? "hive");
            foreach (XElement s in settings.Elements("Server"))
                Servers.Add(new ServerData { Id = new Guid((string)s.Attribute("Id")), Name = (string)s.Attribute("Name"), Local = (bool?)s.Attribute("Local") ?? false });
            foreach (XElement u in settings.Elements("User"))
                Users.Add(new UserData { Name = (string)u.Attribute("Name"), FarmAdministrator = (bool?)u.Attribute("FarmAdministrator") ?? false });
            foreach (XElement s in settings.Elements("Solution"))
                Properties["Solution_" + (string)s.Attribute("Id") + "_Version"] = new Version((string)s.Attribute("Version"));
            string user = Environment.GetEnvironmentVariable("SPFARM_USER");
            CurrentUser = !string.IsNullOrEmpty(user) ? user : (string)settings.Attribute("CurrentUser") ?? Users.Where(u => u.FarmAdministrator).Select(u => u.Name).FirstOrDefault();

            loading = true;
            if (File.Exists(StatePath))
                LoadState(XElement.Load(StatePath));
            else
            {
                XElement ca = settings.Element("CentralAdministration");
                Administration = NewSite((string)ca.Attribute("Url"), true, (string)ca.Attribute("Id"), "Central Administration");
                XElement content = settings.Element("ContentSite");
                Content = NewSite((string)content.Attribute("Url"), false, (string)content.Attribute("Id"), (string)content.Attribute("Title") ?? "Home");
                foreach (XElement lib in content.Elements("DocumentLibrary"))
                    new SPWeb(Content.RootWeb).Lists.Add((string)lib.Attribute("Title"), "", SPListTemplateType.DocumentLibrary);
            }
            loading = false;
            Save();
        }

        static SiteData NewSite(string url, bool admin, string id, string title)
        {
            Guid siteId = id != null ? new Guid(id) : Guid.NewGuid();
            var site = new SiteData { Id = siteId, Url = url.TrimEnd('/'), IsAdministration = admin };
            site.RootWeb = new WebData { Id = siteId, Title = title, Site = site };
            return site;
        }

        public ServerData LocalServer { get { return Servers.FirstOrDefault(s => s.Local) ?? Servers[0]; } }

        public UserData User
        {
            get { return Users.FirstOrDefault(u => u.Name == CurrentUser) ?? new UserData { Name = CurrentUser }; }
        }

        public SiteData FindSite(string url)
        {
            Uri uri = new Uri(url);
            foreach (SiteData site in new[] { Administration, Content })
            {
                Uri siteUri = new Uri(site.Url);
                // Only scheme and port are compared, so any host or path on that port opens this
                // site; SharePoint matches the request URL's host and path to a site collection.
                if (uri.Scheme == siteUri.Scheme && uri.Port == siteUri.Port)
                    return site;
            }
            throw new FileNotFoundException("There is no site at " + url + ".");
        }

        // ---------------------------------------------------------------- persistence

        public void Save()
        {
            lock (Sync)
            {
                if (loading) return;
                var root = new XElement("Farm",
                    SiteToXml(Administration), SiteToXml(Content),
                    new XElement("FarmFeatures", FarmFeatures.Select(f => new XElement("Feature", f))),
                    new XElement("Jobs", Jobs.Select(JobToXml)));
                string temp = StatePath + ".tmp";
                root.Save(temp);
                if (File.Exists(StatePath)) File.Delete(StatePath);
                File.Move(temp, StatePath);
            }
        }

        static XElement SiteToXml(SiteData site)
        {
            WebData web = site.RootWeb;
            return new XElement("Site", new XAttribute("Id", site.Id), new XAttribute("Url", site.Url), new XAttribute("Admin", site.IsAdministration),
                new XElement("Features", site.Features.Select(f => new XElement("Feature", f))),
                new XElement("Web", new XAttribute("Id", web.Id), new XAttribute("Title", web.Title),
                    web.Lists.Select(l => new XElement("List",
                        new XAttribute("Id", l.Id), new XAttribute("Title", l.Title), new XAttribute("Description", l.Description ?? ""),
                        new XAttribute("Template", l.Template), new XAttribute("Hidden", l.Hidden), new XAttribute("NextId", l.NextId),
                        l.Fields.Select(f => new XElement("Field", new XAttribute("Id", f.Id), new XAttribute("InternalName", f.InternalName),
                            new XAttribute("Title", f.Title), new XAttribute("Type", f.Type), new XAttribute("Required", f.Required), new XAttribute("Hidden", f.Hidden))),
                        l.Receivers.Select(r => new XElement("Receiver", new XAttribute("Id", r.Id), new XAttribute("Name", r.Name ?? ""),
                            new XAttribute("Assembly", r.Assembly ?? ""), new XAttribute("Class", r.Class ?? ""), new XAttribute("Type", r.Type),
                            new XAttribute("SequenceNumber", r.SequenceNumber), new XAttribute("Synchronization", r.Synchronization))),
                        l.Items.Select(i => new XElement("Item", new XAttribute("Id", i.Id),
                            i.Values.Where(v => v.Value != null).Select(v => new XElement("Value", new XAttribute("Name", v.Key),
                                new XAttribute("Type", v.Value.GetType().Name), ValueToText(v.Value)))))))));
        }

        static string ValueToText(object value)
        {
            if (value is DateTime) return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static object TextToValue(string type, string text)
        {
            switch (type)
            {
                case "Boolean": return bool.Parse(text);
                case "Int32": return int.Parse(text, CultureInfo.InvariantCulture);
                case "Double": return double.Parse(text, CultureInfo.InvariantCulture);
                case "DateTime": return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case "Guid": return new Guid(text);
                default: return text;
            }
        }

        static XElement JobToXml(SPJobDefinition job)
        {
            var schedule = job.Schedule as SPMinuteSchedule;
            Type type = job.GetType();
            return new XElement("Job", new XAttribute("Id", job.Id), new XAttribute("Name", job.Name ?? ""), new XAttribute("Title", job.Title ?? ""),
                new XAttribute("Assembly", type.Assembly.GetName().Name), new XAttribute("Type", type.FullName),
                new XAttribute("Disabled", job.IsDisabled),
                schedule == null ? null : new XElement("MinuteSchedule", new XAttribute("BeginSecond", schedule.BeginSecond),
                    new XAttribute("EndSecond", schedule.EndSecond), new XAttribute("Interval", schedule.Interval)));
        }

        void LoadState(XElement root)
        {
            var sites = root.Elements("Site").Select(SiteFromXml).ToList();
            Administration = sites.First(s => s.IsAdministration);
            Content = sites.First(s => !s.IsAdministration);
            FarmFeatures.AddRange(root.Element("FarmFeatures").Elements("Feature").Select(f => new Guid(f.Value)));
            foreach (XElement j in root.Element("Jobs").Elements("Job"))
            {
                Type type = Assembly.Load((string)j.Attribute("Assembly")).GetType((string)j.Attribute("Type"), true);
                var job = (SPJobDefinition)Activator.CreateInstance(type);
                job.Id = new Guid((string)j.Attribute("Id"));
                job.Name = (string)j.Attribute("Name");
                job.Title = (string)j.Attribute("Title");
                job.IsDisabled = (bool)j.Attribute("Disabled");
                XElement s = j.Element("MinuteSchedule");
                if (s != null)
                    job.Schedule = new SPMinuteSchedule { BeginSecond = (int)s.Attribute("BeginSecond"), EndSecond = (int)s.Attribute("EndSecond"), Interval = (int)s.Attribute("Interval") };
                Jobs.Add(job);
            }
        }

        static SiteData SiteFromXml(XElement s)
        {
            var site = new SiteData { Id = new Guid((string)s.Attribute("Id")), Url = (string)s.Attribute("Url"), IsAdministration = (bool)s.Attribute("Admin") };
            site.Features.AddRange(s.Element("Features").Elements("Feature").Select(f => new Guid(f.Value)));
            XElement w = s.Element("Web");
            site.RootWeb = new WebData { Id = new Guid((string)w.Attribute("Id")), Title = (string)w.Attribute("Title"), Site = site };
            foreach (XElement l in w.Elements("List"))
            {
                var list = new ListData
                {
                    Id = new Guid((string)l.Attribute("Id")), Title = (string)l.Attribute("Title"), Description = (string)l.Attribute("Description"),
                    Template = (int)l.Attribute("Template"), Hidden = (bool)l.Attribute("Hidden"), NextId = (int)l.Attribute("NextId")
                };
                foreach (XElement f in l.Elements("Field"))
                    list.Fields.Add(new FieldData
                    {
                        Id = new Guid((string)f.Attribute("Id")), InternalName = (string)f.Attribute("InternalName"), Title = (string)f.Attribute("Title"),
                        Type = (SPFieldType)Enum.Parse(typeof(SPFieldType), (string)f.Attribute("Type")), Required = (bool)f.Attribute("Required"), Hidden = (bool)f.Attribute("Hidden")
                    });
                foreach (XElement r in l.Elements("Receiver"))
                    list.Receivers.Add(new ReceiverData
                    {
                        Id = new Guid((string)r.Attribute("Id")), Name = (string)r.Attribute("Name"), Assembly = (string)r.Attribute("Assembly"), Class = (string)r.Attribute("Class"),
                        Type = (SPEventReceiverType)Enum.Parse(typeof(SPEventReceiverType), (string)r.Attribute("Type")), SequenceNumber = (int)r.Attribute("SequenceNumber"),
                        Synchronization = (SPEventReceiverSynchronization)Enum.Parse(typeof(SPEventReceiverSynchronization), (string)r.Attribute("Synchronization"))
                    });
                foreach (XElement i in l.Elements("Item"))
                {
                    var item = new ItemData { Id = (int)i.Attribute("Id") };
                    foreach (XElement v in i.Elements("Value"))
                        item.Values[(string)v.Attribute("Name")] = TextToValue((string)v.Attribute("Type"), v.Value);
                    list.Items.Add(item);
                }
                site.RootWeb.Lists.Add(list);
            }
            return site;
        }

        // ---------------------------------------------------------------- timer service

        void Tick()
        {
            List<SPJobDefinition> due = new List<SPJobDefinition>();
            lock (Sync)
            {
                if (current != this) return;
                DateTime now = DateTime.Now;
                foreach (SPJobDefinition job in Jobs)
                {
                    var schedule = job.Schedule as SPMinuteSchedule;
                    if (job.IsDisabled || schedule == null) continue;
                    // BeginSecond and EndSecond are ignored in this stub. A job runs once every
                    // Interval minutes (at least 1), counted from the first tick that sees it, not
                    // inside SharePoint's begin–end window.
                    DateTime next, later = now.AddMinutes(Math.Max(1, schedule.Interval));
                    if (!nextRuns.TryGetValue(job.Id, out next))
                        nextRuns[job.Id] = next = later;
                    if (now >= next)
                    {
                        nextRuns[job.Id] = later;
                        due.Add(job);
                    }
                }
            }
            foreach (SPJobDefinition job in due)
                ThreadPool.QueueUserWorkItem(delegate { Run(job); });
        }

        /// <summary>Runs a job's Execute, one run at a time per job; a failure goes to the trace log.</summary>
        public static void Run(SPJobDefinition job)
        {
            if (!Monitor.TryEnter(job)) return;
            try
            {
                job.Execute(Guid.Empty);
            }
            catch (Exception ex)
            {
                Trace("Timer", "Job " + job.Name + " failed: " + ex);
            }
            finally
            {
                Monitor.Exit(job);
            }
        }

        public static void Trace(string category, string message)
        {
            FarmStore store = current;
            string folder = store != null ? Path.Combine(store.DataFolder, "logs") : Path.GetTempPath();
            lock (Sync)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "trace.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + category + "\t" + message + Environment.NewLine);
            }
        }
    }
}
