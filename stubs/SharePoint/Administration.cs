// Stand-in for SharePoint Server's administration object model (Microsoft.SharePoint.Administration):
// farm, servers, web applications, timer jobs, diagnostics. Not SharePoint's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPObjectStatus { Online = 0, Disabled = 1, Offline = 2, Unprovisioning = 3, Provisioning = 4, Upgrading = 5 }
    public enum SPJobLockType { None = 0, ContentDatabase = 1, Job = 2 }
    /// <summary>
    /// Verbose is 5 here, but 100 in SharePoint, where it ranks below Medium.
    /// </summary>
    public enum TraceSeverity { None = 0, Verbose = 5, Medium = 50, High = 20, Monitorable = 15, Unexpected = 10 }
    public enum EventSeverity { None = 0, Verbose = 5, Information = 4, Warning = 3, Error = 2, ErrorCritical = 1 }

    public class SPFarm
    {
        internal SPFarm() { }

        public static SPFarm Local { get { FarmStore store = FarmStore.Current; return new SPFarm(); } }

        /// <summary>Stand-in only: opens the farm kept in a data folder (settings.xml, database.xml, hive).</summary>
        public static void Open(string dataFolder) { FarmStore.Open(dataFolder); }

        /// <summary>Stand-in only: stops the farm's timer service and forgets the farm.</summary>
        public static void Close() { FarmStore.Close(); }

        public Guid Id { get { return FarmStore.Current.FarmId; } }
        /// <summary>What the farm keeps: each installed solution's version, under "Solution_&lt;id&gt;_Version".</summary>
        public Hashtable Properties { get { return FarmStore.Current.Properties; } }
        public SPTimerService TimerService { get { return new SPTimerService(); } }
        public SPFeatureCollection Features { get { return new SPFeatureCollection(FarmStore.Current.FarmFeatures, this); } }
        public IEnumerable<SPFeatureDefinition> FeatureDefinitions { get { return SPFeatureDefinition.All(); } }
        public bool CurrentUserIsAdministrator() { return SPSecurity.Elevated || FarmStore.Current.User.FarmAdministrator; }
    }

    public class SPService { }

    public class SPTimerService : SPService
    {
        public SPJobDefinitionCollection JobDefinitions { get { return new SPJobDefinitionCollection(); } }
    }

    public class SPJobDefinitionCollection : IEnumerable
    {
        public void Add(SPJobDefinition job) { job.Update(); }

        public IEnumerator GetEnumerator() { lock (FarmStore.Sync) return FarmStore.Current.Jobs.ToList().GetEnumerator(); }
    }

    public abstract class SPSchedule { }

    public class SPMinuteSchedule : SPSchedule
    {
        public int BeginSecond { get; set; }
        public int EndSecond { get; set; }
        public int Interval { get; set; }
    }

    public class SPJobDefinition
    {
        public SPJobDefinition() { Id = Guid.NewGuid(); }

        /// <summary>
        /// This stub ignores the service, server and lock type, while SharePoint's job definition
        /// keeps them.
        /// </summary>
        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType) : this()
        {
            Name = name;
        }

        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
        public string Title { get; set; }
        public SPSchedule Schedule { get; set; }
        public bool IsDisabled { get; set; }
        public SPObjectStatus Status { get { return IsDisabled ? SPObjectStatus.Disabled : SPObjectStatus.Online; } }

        public virtual void Execute(Guid targetInstanceId) { }

        /// <summary>Saves the definition in the farm; a new one joins the timer service's jobs.</summary>
        public void Update()
        {
            lock (FarmStore.Sync)
            {
                FarmStore store = FarmStore.Current;
                if (!store.Jobs.Contains(this))
                {
                    if (store.Jobs.Any(j => j.Name == Name))
                        throw new SPException("An object of the type " + GetType().FullName + " named \"" + Name + "\" already exists under the parent Microsoft.SharePoint.Administration.SPTimerService.");
                    store.Jobs.Add(this);
                }
                store.Save();
            }
        }

        public void Delete()
        {
            lock (FarmStore.Sync)
            {
                FarmStore.Current.Jobs.RemoveAll(j => j.Id == Id);
                FarmStore.Current.Save();
            }
        }

        /// <summary>Runs the job at once, on this thread.</summary>
        public void RunNow() { FarmStore.Run(this); }
    }

    public class SPServer
    {
        internal SPServer(ServerData data) { Id = data.Id; Name = data.Name; }
        public static SPServer Local { get { return new SPServer(FarmStore.Current.LocalServer); } }
        public Guid Id { get; private set; }
        public string Name { get; private set; }
    }

    public class SPWebServer
    {
        internal SPWebServer(ServerData data) { Id = data.Id; Name = data.Name; }
        public Guid Id { get; private set; }
        public string Name { get; private set; }
    }

    public class SPWebServerCollection : IEnumerable
    {
        readonly List<SPWebServer> servers;
        internal SPWebServerCollection() { servers = FarmStore.Current.Servers.Select(s => new SPWebServer(s)).ToList(); }
        public int Count { get { return servers.Count; } }
        public IEnumerator GetEnumerator() { return servers.GetEnumerator(); }
    }

    public class SPGlobalConfig
    {
        public SPWebServerCollection WebServers { get { return new SPWebServerCollection(); } }
    }

    public class SPGlobalAdmin : IDisposable
    {
        public SPGlobalConfig Config { get { return new SPGlobalConfig(); } }
        public void Dispose() { }
    }

    public class SPWebService : SPService
    {
        readonly bool administration;
        SPWebService(bool administration) { this.administration = administration; }

        static bool remoteAdministratorAccessDenied = true;

        public static SPWebService AdministrationService { get { return new SPWebService(true); } }
        public static SPWebService ContentService { get { return new SPWebService(false); } }

        public bool RemoteAdministratorAccessDenied
        {
            get { return remoteAdministratorAccessDenied; }
            set { remoteAdministratorAccessDenied = value; }
        }

        public SPWebApplicationCollection WebApplications
        {
            get
            {
                FarmStore store = FarmStore.Current;
                return new SPWebApplicationCollection(administration
                    ? (SPWebApplication)new SPAdministrationWebApplication(store.Administration)
                    : new SPWebApplication(store.Content));
            }
        }
    }

    public class SPWebApplication
    {
        readonly SiteData site;
        internal SPWebApplication(SiteData site) { this.site = site; }
        public SPSiteCollection Sites { get { return new SPSiteCollection(site); } }
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        internal SPAdministrationWebApplication(SiteData site) : base(site) { }
    }

    public class SPWebApplicationCollection : IEnumerable
    {
        readonly List<SPWebApplication> applications;
        /// <summary>
        /// This stub always holds exactly one application, while SharePoint lists every web
        /// application of the service.
        /// </summary>
        internal SPWebApplicationCollection(SPWebApplication application) { applications = new List<SPWebApplication> { application }; }
        public int Count { get { return applications.Count; } }
        public T GetValue<T>() where T : SPWebApplication { return applications.OfType<T>().FirstOrDefault(); }
        public IEnumerator GetEnumerator() { return applications.GetEnumerator(); }
    }

    public class SPSiteCollection : IEnumerable
    {
        readonly List<SiteData> sites;
        internal SPSiteCollection(SiteData site) { sites = new List<SiteData> { site }; }
        public int Count { get { return sites.Count; } }
        public SPSite this[int index] { get { return new SPSite(sites[index]); } }
        public IEnumerator GetEnumerator() { return sites.Select(s => new SPSite(s)).ToList().GetEnumerator(); }
    }

    public class SPDiagnosticsCategory
    {
        /// <summary>
        /// Both default severities are dropped in this stub, while SharePoint keeps them on the
        /// category.
        /// </summary>
        public SPDiagnosticsCategory(string name, TraceSeverity traceDefault, EventSeverity eventDefault) { Name = name; }
        public string Name { get; private set; }
    }

    public class SPDiagnosticsService
    {
        public static SPDiagnosticsService Local { get { return new SPDiagnosticsService(); } }

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            FarmStore.Trace(category.Name + "\t" + severity, output + (data != null && data.Length > 0 ? " " + string.Join(" ", data) : ""));
        }
    }
}
