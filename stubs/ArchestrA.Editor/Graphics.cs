// Stand-in for the ArchestrA galaxy graphics SDK (ArchestrA.Configuration.GalaxyGraphics,
// ArchestrA.Visualization.GraphicLibraryInternal, .GraphicLibrary(.Interfaces), .GraphicFileDBProvider.Interfaces):
// the visual-element contracts that the graphics editor (017) implements and calls.
using System;
using System.Collections.Generic;
using ArchestrA.Core;

namespace ArchestrA.Configuration.GalaxyGraphics
{
    public interface IVisualElementReference
    {
        string ContextObject { get; set; }

        string Name { get; set; }

        string Type { get; set; }

        string GetVisualElementReferenceString();
    }

    public interface IVisualElementDescription
    {
        string GetDescription();

        int GetGObjectId();

        string GetGObjectTagname();

        string GetName();

        string GetPrimitiveName();

        long GetTimestamp();

        string GetVisualElementType();

        bool IsDefiningVisualElement();

        bool IsHidden();

        bool IsLibraryVisualElement();
    }

    public interface IVisualElementData
    {
        void GetAttributeReferences(IMxValue value);

        byte[] GetThumbnail();

        byte[] GetVisualElementDefinition();

        IVisualElementDescription GetVisualElementDescription();

        IVisualElementReference[] GetVisualElementReferences();

        int GetLinkedVisualElementId();
    }

    /// <summary>The graphics of one galaxy (project).</summary>
    public interface IGalaxyGraphics
    {
        IVisualElementReference CreateVisualElementReference();

        IVisualElementData[] GetVisualElementData(IVisualElementReference[] visualElementReferences, bool includeDependencies,
            bool includeOnlyEmbeddableDependencies, bool preferCheckedOutVersion, out ERRORCODE status, out string statusMessage);

        IVisualElementDescription GetVisualElementDescription(IVisualElementReference visualElementReference, bool preferCheckedOutVersion,
            out ERRORCODE status, out string statusMessage);
    }
}

namespace ArchestrA.Visualization.GraphicLibrary
{
    public interface IGalaxyLocaleConfiguration
    {
        int LocaleId { get; }
    }
}

namespace ArchestrA.Visualization.GraphicLibrary.Interfaces
{
    using IBrowseV2.ASB.Consumers.Browse.V2.Contracts;

    public interface ITagProvider
    {
        IEnumerable<AutoCompleteInfo> GetTags();

        IEnumerable<AutoCompleteInfo> GetTagProperties(string tagName);

        bool IsValidTag(string tagName);
    }

    public interface ITagProviderFactory
    {
        IEnumerable<string> Applications { get; }

        ITagProvider CreateTagProvider(string application);
    }
}

namespace IBrowseV2.ASB.Consumers.Browse.V2.Contracts
{
    public enum AutoCompleteType
    {
        Unknown,
        Folder,
        Equipment,
        Boolean,
        Integer,
        Single,
        Double,
        String,
        DateTime,
        ExtensionElement,
        ExtensionStatus,
    }

    public class AutoCompleteInfo
    {
        public AutoCompleteInfo(AutoCompleteType type, string name)
        {
            this.Type = type;
            this.Name = name;
        }

        public AutoCompleteType Type { get; }

        public string Name { get; }
    }
}

namespace ArchestrA.Visualization.GraphicFileDBProvider.Interfaces
{
    public interface ISymbolValidator
    {
        bool IsValidSymbol(string name);
    }
}

namespace ArchestrA.Visualization.GraphicLibraryInternal
{
    public interface IaaVisualElementReference
    {
        int Id { get; set; }

        string ContextObject { get; set; }

        string Name { get; set; }

        string Type { get; set; }

        object VisualElementReference { get; }

        string GetVisualElementReferenceString();
    }

    public interface IaaVisualElementDescription
    {
        int GetDefiningVisualElementId();

        string GetDescription();

        int GetGObjectId();

        string GetGObjectTagname();

        string GetName();

        string GetPrimitiveName();

        long GetTimestamp();

        int GetVisualElementId();

        string GetVisualElementType();

        bool IsDefiningVisualElement();

        bool IsHidden();

        bool IsLibraryVisualElement();
    }

    public interface IaaVisualElementData
    {
        void GetAttributeReferences(IMxValue value);

        byte[] GetThumbnail();

        byte[] GetVisualElementDefinition();

        IaaVisualElementDescription GetVisualElementDescription();

        IaaVisualElementReference[] GetVisualElementReferences();

        int GetLinkedVisualElementId();
    }

    public enum EGraphicChangeNotificationType
    {
        ChangeTypeItemAdded,
        ChangeTypeItemChanged,
        ChangeTypeItemRemoved,
        ChangeTypeItemRenamed,
    }

    public interface IaaVisualElementChangeNotification
    {
        EGraphicChangeNotificationType ChangeType { get; }

        string OldVisualElementName { get; }

        int VisualElementId { get; }

        string visualElementName { get; }

        string VisualElementType { get; }
    }

    public interface IaaVisualElementListener
    {
        void VisualElementsChanged(IaaVisualElementChangeNotification[] changes);
    }

    public class ObjectWizardInfo
    {
        public int ObjectId { get; set; }
    }

    /// <summary>The galaxy graphics as the graphic library asks for them (ids per symbol).</summary>
    public interface IaaGalaxyGraphics
    {
        string WarningMarker { get; }

        IaaVisualElementReference CreateVisualElementReference();

        IaaVisualElementData[] GetVisualElementData(IaaVisualElementReference[] visualElementReferences, bool includeDependencies,
            bool includeOnlyEmbeddableDependencies, bool preferCheckedOutVersion, out ERRORCODE status, out string statusMessage);

        IaaVisualElementDescription GetVisualElementDescription(IaaVisualElementReference visualElementReference, bool preferCheckedOutVersion,
            out ERRORCODE status, out string statusMessage);

        bool WillEmbedCauseCircularReference(IaaVisualElementReference visualElementWhereToEmbed, IaaVisualElementReference visualElementToBeEmbed,
            out string message, out ERRORCODE status, out string statusMessage);

        IEnumerable<byte[]> GetVisualElementObjectOverrides(ObjectWizardInfo[] objectInfos);
    }

    /// <summary>Watches embedded symbols for changes on behalf of listeners.</summary>
    public interface IaaVisualElementMonitor
    {
        void Initialize(object pIPackageManagerNet, Guid loggedOnUser);

        int AddVisualElementListener(object listener, int pollInterval);

        void AddVisualElementReferencesToBeMonitored(int handle, IaaVisualElementReference[] visualElementReferences);

        void RemoveMonitoredVisualElementReferences(int handle, IaaVisualElementReference[] visualElementReferences);

        void RemoveVisualElementListener(int handle);
    }

    public interface IaaGalaxyConfiguration
    {
        object GalaxyConfiguration { get; }

        IGObjectInfo GetGObjectInfoFromID(ref int objectID);

        IGObjectInfo GetGObjectInfoFromName(string name, Namespace nSpace);

        object GetVisualElementMonitor();

        IMxReference ResolveReference(string referenceString, string contextString);

        void GetObject(int ObjectIdToRetrieve, ECODEMODULES eCodeModule, out object ppgObject, out ERRORCODE status, out string statusMessage,
            EPACKAGEPROP ePackageProperty);

        byte[] GetGalaxyData(string dataType);

        void SetGalaxyData(string dataType, byte[] data);

        void SetGraphicDataAndDistributeToGDR(string DataType, byte[] data, string FileNameInGDR);
    }

    public interface IaaGalaxyData
    {
        byte[] GetGalaxyData(string Datatype);
    }
}

namespace ArchestrA.IDE.GalaxyBrowser.Common
{
    public enum VisualElementField
    {
        Name,
        Type,
    }

    public enum ComparisonType
    {
        Equal,
        Like,
    }

    public enum VisualElementCategory
    {
        Graphic,
        Symbol,
    }

    public interface IVisualElementFilter
    {
        void AddCriteria(VisualElementField visualElementField, ComparisonType comparisonType, string value, bool negate);

        void UnionWithFilter(object visualElementFilter);
    }

    public interface IVisualElementSortOrder
    {
    }

    public interface IBrowserInitialState
    {
    }

    public interface IaaReturnValues
    {
        Guid ControlGuid { get; set; }

        object[] ReturnValues { get; set; }
    }

    public interface IGraphicItemReference
    {
        string Reference { get; set; }

        int Id { get; set; }

        string VisualElementType { get; set; }

        VisualElementCategory VElementCategory { get; set; }
    }

    /// <summary>The browser the editor opens to pick a symbol to embed.</summary>
    public interface IGalaxyBrowser
    {
        Guid DefaultAttributeBrowserControlGuid { get; }

        Guid DefaultGObjectBrowserControlGuid { get; }

        Guid DefaultGraphicBrowserControlGuid { get; }

        IVisualElementFilter CreateVisualElementFilter(out ERRORCODE pStatus, out string pErrorMessage);

        IVisualElementSortOrder CreateVisualElementSortOrder(out ERRORCODE pStatus, out string pErrorMessage);

        IBrowserInitialState CreateBrowserInitialState(out ERRORCODE pStatus, out string pErrorMessage);

        /// <summary>Shows the graphic browser; the chosen symbols come back as <see cref="IGraphicItemReference"/> values, null when cancelled.</summary>
        IaaReturnValues ShowGraphicBrowser(IVisualElementFilter filter, out ERRORCODE pStatus, out string pErrorMessage);
    }
}
