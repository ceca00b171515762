// Stand-in for the ArchestrA SDK (ArchestrA.Core, ArchestrA.Configuration, ArchestrA.IDE, ArchestrA.IDE.Extensibility):
// the contracts between a graphic editor, its site and the galaxy, as the graphics editor (017) calls them.
using System;
using System.Windows.Forms;

namespace ArchestrA.Core
{
    public enum ERRORCODE
    {
        NoError = 0,
        NotFound = 2,
        aaERR_Objectmayhavebeendeleted = 43,
    }

    public enum EPACKAGEOPERATIONSTATUS
    {
        PACKAGEOPSTATUS_Success = 0,
        PACKAGEOPSTATUS_Failed = 1,
    }

    public enum ECODEMODULES
    {
        None = 0,
    }

    public enum EPACKAGEPROP
    {
        None = 0,
    }

    public enum Namespace
    {
        Default = 0,
    }

    public interface IGObjectInfo
    {
        int ObjectId { get; }

        string Tagname { get; }
    }

    public interface IMxReference
    {
        string FullReferenceString { get; }
    }

    public interface IMxValue
    {
        object Value { get; set; }
    }

    /// <summary>The site of one checked-out configuration package (a graphic).</summary>
    public interface IConfigurationEditorSite3
    {
        EPACKAGEOPERATIONSTATUS Commit(out string statusMessage);

        object GetAttribute(string attribute);

        void SetAttribute(string attribute, object value);
    }
}

namespace ArchestrA.Configuration
{
    public interface IGalaxyConfiguration
    {
        byte[] GetGalaxyData(string dataType);
    }
}

namespace ArchestrA.IDE
{
    public interface INamedColorProvider
    {
    }

    public interface IaaEditorInfo
    {
        string Moniker { get; }

        bool ReadOnly { get; }
    }

    public class EditorClosedEventArgs : EventArgs
    {
        public EditorClosedEventArgs(string moniker)
        {
            this.Moniker = moniker;
        }

        public string Moniker { get; }
    }

    /// <summary>Opens another editor on request of an editor or the security client.</summary>
    public interface IaaOpenEditorService
    {
        event EventHandler<EditorClosedEventArgs> EditorClosed;

        bool OpenEditor(IaaEditorInfo editorInfo);
    }
}

namespace ArchestrA.IDE.Extensibility
{
    using System.Collections.Generic;
    using ArchestrA.Configuration.GalaxyGraphics;
    using ArchestrA.IDE;

    public interface IaaServiceProvider : IServiceProvider
    {
        void RegisterService(Type serviceType, object service);

        void UnregisterService(Type serviceType);
    }

    /// <summary>A type-keyed service container.</summary>
    public class aaServiceProvider : IaaServiceProvider, Visualization.GraphicEditor.IaaServiceManager
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public object GetService(Type serviceType)
        {
            return this.services.TryGetValue(serviceType, out var service) ? service : null;
        }

        public void RegisterService(Type serviceType, object service)
        {
            this.services[serviceType] = service;
        }

        public void UnregisterService(Type serviceType)
        {
            this.services.Remove(serviceType);
        }
    }

    /// <summary>A graphic editor as its site sees it.</summary>
    public interface IGraphicEditor
    {
        bool IsDirty { get; }

        void Initialize(string galaxyName, Enum graphicType, IGraphicEditorSite site);

        DialogResult Save(bool prompt);

        void ClearEditorDirtyState();
    }

    /// <summary>What the host gives a graphic editor: attributes, services and the save sequence.</summary>
    public interface IGraphicEditorSite : IServiceProvider
    {
        bool ReadOnly { get; }

        object GalaxyBrowser { get; }

        Form EditorForm { get; }

        INamedColorProvider NamedColorProvider { get; }

        IGalaxyGraphics GalaxyGraphics { get; }

        string ShapeInfo { get; }

        int ApplicationGObjectID { get; }

        DialogResult CommitChanges(IGraphicEditor graphicEditor);

        void Execute(string action, object options);

        object GetAttribute(string attribute, string property);

        void SetAttribute(string attribute, string property, object value);
    }
}
