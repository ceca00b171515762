using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.Graphics.Common
{
    /// <summary>Identifies a graphic of a project: its name, the folder holding it (0 = the project root) and its id.</summary>
    public sealed class ObjectDetails
    {
        public ObjectDetails(string name, int folderId, int id)
        {
            this.Name = name;
            this.FolderId = folderId;
            this.Id = id;
        }

        public string Name { get; }

        public int FolderId { get; }

        public int Id { get; }
    }

    /// <summary>A graphic folder: its path below the project root and its id.</summary>
    public sealed class FolderDetails
    {
        public FolderDetails(string fullName, int folderId)
        {
            this.FullName = fullName;
            this.FolderId = folderId;
        }

        public string FullName { get; }

        public int FolderId { get; }

        /// <summary>The folder's own name (the last part of its full name).</summary>
        public string FolderName => this.FullName?.Substring(this.FullName.LastIndexOf('\\') + 1);

        public int ParentId { get; set; }
    }

    public enum OpenEditorResult
    {
        Success = 0,
        Ok = Success,
        NotAllowed,
        RepositoryException,
        AnotherInstanceExists,
        ObjectDoesNotExist,
        InternalError,
        Error,
        ModalDialogError,
    }

    /// <summary>A page sits at the project root; a graphic in a folder is a symbol.</summary>
    public enum GraphicType
    {
        Page,
        Symbol,
        Graphic = Symbol,
        Genie,
        PopupGenie,
        CompositeGenie,
        Template,
        Panel,
        IndustrialGraphics,
        IndustrialSymbol,
    }

    public enum GalaxyChangeType
    {
        Added,
        Changed,
        Removed,
        Renamed,
        /// <summary>A graphic was renamed by the user; open editors follow it.</summary>
        Rename,
        FolderRenamed,
    }

    public sealed class GalaxyChange
    {
        public GalaxyChange(GalaxyChangeType changeType, string name, string oldName = null)
        {
            this.ChangeType = changeType;
            this.Name = name;
            this.OldName = oldName;
        }

        public GalaxyChangeType ChangeType { get; }

        public string Name { get; }

        public string OldName { get; }
    }

    public sealed class GalaxyChangedEventArgs : EventArgs
    {
        public GalaxyChangedEventArgs(IEnumerable<GalaxyChange> changes)
        {
            this.Changes = changes.ToList();
        }

        public IReadOnlyList<GalaxyChange> Changes { get; }
    }
}
