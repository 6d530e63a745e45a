// Stand-in for SharePoint Server: list event receivers and feature receivers. Not SharePoint's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPEventReceiverType { ItemAdding = 1, ItemUpdating = 2, ItemAdded = 10001, ItemUpdated = 10002 }
    public enum SPEventReceiverSynchronization { Default = 0, Synchronous = 1, Asynchronous = 2 }

    public class SPEventReceiverBase
    {
        [ThreadStatic] static bool firingDisabled;

        /// <summary>Turning it off stops the events of the saves this thread makes.</summary>
        public bool EventFiringEnabled
        {
            get { return !firingDisabled; }
            set { firingDisabled = !value; }
        }

        internal static bool FiringDisabled { get { return firingDisabled; } }
    }

    public class SPItemEventProperties
    {
        internal SPItemEventProperties(SPList list, SPListItem item, SPEventReceiverType type)
        {
            List = list; ListItem = item; EventType = type;
        }
        public SPList List { get; private set; }
        public SPListItem ListItem { get; private set; }
        public SPWeb Web { get { return List.ParentWeb; } }
        public SPEventReceiverType EventType { get; private set; }
    }

    public class SPItemEventReceiver : SPEventReceiverBase
    {
        public virtual void ItemAdded(SPItemEventProperties properties) { }
        public virtual void ItemUpdated(SPItemEventProperties properties) { }

        /// <summary>Runs the list's receivers of that type, a new object each, synchronously.</summary>
        internal static void Fire(SPList list, SPListItem item, SPEventReceiverType type)
        {
            if (FiringDisabled) return;
            List<ReceiverData> receivers;
            // Every receiver runs here, synchronously on the saving thread, whatever its
            // Synchronization says; SharePoint runs ItemAdded and ItemUpdated receivers
            // asynchronously unless they are set to Synchronous.
            lock (FarmStore.Sync) receivers = list.Data.Receivers.Where(r => r.Type == type).OrderBy(r => r.SequenceNumber).ToList();
            foreach (ReceiverData r in receivers)
            {
                // Only the assembly's simple name is used, so its version and public key are
                // ignored; SharePoint loads the receiver by its full assembly name.
                Type receiverType = Assembly.Load(new AssemblyName(r.Assembly).Name).GetType(r.Class, true);
                var receiver = (SPItemEventReceiver)Activator.CreateInstance(receiverType);
                var properties = new SPItemEventProperties(list, item, type);
                if (type == SPEventReceiverType.ItemAdded) receiver.ItemAdded(properties);
                else receiver.ItemUpdated(properties);
            }
        }
    }

    public class SPEventReceiverDefinition
    {
        readonly SPList list;
        internal ReceiverData Data;
        internal SPEventReceiverDefinition(SPList list, ReceiverData data) { this.list = list; Data = data; }

        public string Name { get { return Data.Name; } set { Data.Name = value; } }
        public string Assembly { get { return Data.Assembly; } set { Data.Assembly = value; } }
        public string Class { get { return Data.Class; } set { Data.Class = value; } }
        public SPEventReceiverType Type { get { return Data.Type; } set { Data.Type = value; } }
        public int SequenceNumber { get { return Data.SequenceNumber; } set { Data.SequenceNumber = value; } }
        public SPEventReceiverSynchronization Synchronization { get { return Data.Synchronization; } set { Data.Synchronization = value; } }

        public void Update()
        {
            lock (FarmStore.Sync)
            {
                if (!list.Data.Receivers.Contains(Data)) list.Data.Receivers.Add(Data);
                FarmStore.Current.Save();
            }
        }

        public void Delete()
        {
            lock (FarmStore.Sync)
            {
                list.Data.Receivers.Remove(Data);
                FarmStore.Current.Save();
            }
        }
    }

    public class SPEventReceiverDefinitionCollection : IEnumerable
    {
        readonly SPList list;
        internal SPEventReceiverDefinitionCollection(SPList list) { this.list = list; }

        public int Count { get { lock (FarmStore.Sync) return list.Data.Receivers.Count; } }
        public SPEventReceiverDefinition this[int index] { get { lock (FarmStore.Sync) return new SPEventReceiverDefinition(list, list.Data.Receivers[index]); } }

        /// <summary>A new definition, saved to the list by its Update.</summary>
        public SPEventReceiverDefinition Add() { return new SPEventReceiverDefinition(list, new ReceiverData { Id = Guid.NewGuid() }); }

        public IEnumerator GetEnumerator()
        {
            lock (FarmStore.Sync) return list.Data.Receivers.Select(r => new SPEventReceiverDefinition(list, r)).ToList().GetEnumerator();
        }
    }

    public class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeature feature) { Feature = feature; }
        public SPFeature Feature { get; private set; }
    }

    public class SPFeature
    {
        internal SPFeature(Guid id, object parent) { DefinitionId = id; Parent = parent; }
        public Guid DefinitionId { get; private set; }
        public object Parent { get; private set; }
    }

    /// <summary>
    /// The features activated on a site collection or on the farm. A feature is found by its Id
    /// in the Feature.xml files of the hive's FEATURES folder; its receiver class is loaded by the
    /// assembly's simple name.
    /// </summary>
    public class SPFeatureCollection : IEnumerable
    {
        readonly List<Guid> ids;
        readonly object parent;
        internal SPFeatureCollection(List<Guid> ids, object parent) { this.ids = ids; this.parent = parent; }

        public int Count { get { lock (FarmStore.Sync) return ids.Count; } }

        public SPFeature this[Guid featureId]
        {
            get { lock (FarmStore.Sync) return ids.Contains(featureId) ? new SPFeature(featureId, parent) : null; }
        }

        public SPFeature Add(Guid featureId) { return Add(featureId, false); }

        /// <summary>Activates the feature; with force, activates an active one again.</summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            lock (FarmStore.Sync)
            {
                if (ids.Contains(featureId) && !force) throw new InvalidOperationException("Feature '" + featureId + "' is already activated.");
                if (!ids.Contains(featureId)) ids.Add(featureId);
                FarmStore.Current.Save();
            }
            var feature = new SPFeature(featureId, parent);
            // The feature's Scope is never compared with this collection's level here; SharePoint
            // refuses to activate a feature at the wrong scope.
            SPFeatureReceiver receiver = Receiver(featureId);
            if (receiver != null) receiver.FeatureActivated(new SPFeatureReceiverProperties(feature));
            return feature;
        }

        public void Remove(Guid featureId)
        {
            SPFeatureReceiver receiver = Receiver(featureId);
            if (receiver != null) receiver.FeatureDeactivating(new SPFeatureReceiverProperties(new SPFeature(featureId, parent)));
            lock (FarmStore.Sync)
            {
                ids.Remove(featureId);
                FarmStore.Current.Save();
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (FarmStore.Sync) return ids.Select(i => new SPFeature(i, parent)).ToList().GetEnumerator();
        }

        static SPFeatureReceiver Receiver(Guid featureId)
        {
            SPFeatureDefinition definition = SPFeatureDefinition.All().FirstOrDefault(d => d.Id == featureId);
            if (definition == null) throw new FileNotFoundException("Feature '" + featureId + "' is not installed in this farm.");
            if (string.IsNullOrEmpty(definition.ReceiverAssembly)) return null;
            Type type = Assembly.Load(new AssemblyName(definition.ReceiverAssembly).Name).GetType(definition.ReceiverClass, true);
            return (SPFeatureReceiver)Activator.CreateInstance(type);
        }
    }

    public enum SPFeatureScope { Farm = 0, WebApplication = 1, Site = 2, Web = 3 }

    /// <summary>A feature installed in the hive's FEATURES folder, read from its Feature.xml.</summary>
    public class SPFeatureDefinition
    {
        public Guid Id { get; private set; }
        public string DisplayName { get; private set; }
        public SPFeatureScope Scope { get; private set; }
        public string RootDirectory { get; private set; }
        public string ReceiverAssembly { get; private set; }
        public string ReceiverClass { get; private set; }

        internal static List<SPFeatureDefinition> All()
        {
            var all = new List<SPFeatureDefinition>();
            string features = Path.Combine(FarmStore.Current.Hive, "TEMPLATE", "FEATURES");
            if (!Directory.Exists(features)) return all;
            foreach (string file in Directory.GetFiles(features, "Feature.xml", SearchOption.AllDirectories).OrderBy(f => f))
            {
                XElement feature = XElement.Load(file);
                all.Add(new SPFeatureDefinition
                {
                    Id = new Guid((string)feature.Attribute("Id")), DisplayName = (string)feature.Attribute("Title"),
                    Scope = (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), (string)feature.Attribute("Scope")),
                    RootDirectory = Path.GetDirectoryName(file),
                    ReceiverAssembly = (string)feature.Attribute("ReceiverAssembly"), ReceiverClass = (string)feature.Attribute("ReceiverClass")
                });
            }
            return all;
        }
    }
}
