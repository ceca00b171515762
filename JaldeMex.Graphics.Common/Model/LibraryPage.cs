using System;
using JaldeMex.Graphics.Common;

namespace JaldeMex.Graphics.Model
{
    /// <summary>Identifies a graphic in a library: its project, library (folder path), name and type. Equal when project and name match, ignoring case.</summary>
    public sealed class LibraryPage : IEquatable<LibraryPage>
    {
        public LibraryPage(string projectName, string library, string pageName, GraphicType type)
        {
            this.ProjectName = projectName;
            this.Library = library ?? string.Empty;
            this.PageName = pageName;
            this.Type = type;
        }

        public string ProjectName { get; }

        public string Library { get; }

        /// <summary>The library file the page is in (the library).</summary>
        public string FileName => this.Library;

        public string PageName { get; }

        public GraphicType Type { get; }

        public bool Equals(LibraryPage other) =>
            other != null && string.Equals(this.ProjectName, other.ProjectName, StringComparison.OrdinalIgnoreCase) && string.Equals(this.PageName, other.PageName, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => this.Equals(obj as LibraryPage);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.ProjectName ?? string.Empty) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.PageName ?? string.Empty);

        public override string ToString() => this.ProjectName + "." + this.PageName;
    }
}
