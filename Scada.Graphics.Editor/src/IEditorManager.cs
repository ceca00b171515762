using System;
using System.Windows.Forms;
using ArchestrA.Configuration;
using ArchestrA.Core;
using ArchestrA.IDE.Extensibility;
using JaldeMex.Graphics.Common;

namespace JaldeMex.Graphics.Editor {
    /// <summary>
    /// Manages the creation and disposal of editor instances.
    /// </summary>
  internal interface IEditorManager {
    /// <summary>Determines if the editor should display warnings after each save.</summary>
    bool DisplayWarningsOnSave { get; }

    /// <summary>
    /// Indicates the editor manager is currently upgrading gobjects,
    /// which indicates a dev-galaxy.
    /// </summary>
    bool IsUpgrading { get; }
      
      /// <summary>
      /// Creates and opens an editor for a graphic.
      /// </summary>
      /// <param name="project">The name of the project containing the graphic.</param>
      /// <param name="objectName">The name of the graphic.</param>
      /// <param name="readOnly">
      /// True to open the graphic read-only (without write-access); false to open with
      /// write-access.
      /// </param>
      /// <returns>The open editor; or null if the editor could not be opened.</returns>
      OpenEditorResult OpenEditor(string project, string objectName, bool readOnly);

      /// <summary>
      /// Upgrades all graphics in the given project.
      /// </summary>
      void Upgrade(string project);

    /// <summary>
    /// Create an instance of IGraphicEditorSite for providing services to the editor
    /// culminating in a graphic editor (<see cref="AIGWindow"/>).
    /// </summary>
      /// <param name="objectInfo">Object info associated with the graphic editor</param>
      /// <param name="readOnly">Flag whether the graphic is opened in read only</param>
      /// <param name="editorForm">Associated hosting form for the editor</param>
      /// <param name="repository">The Galaxy repository for accessing Galaxy data</param>
      /// <param name="graphicEditorSite">Services required for a dialog hosting the graphic editor</param>
      /// <returns>An instance of IGraphicEditorSite</returns>
    IGraphicEditorSite CreateGraphicEditorSite(ObjectDetails objectInfo, bool readOnly, Form editorForm,
          IGalaxyRepository repository, IConfigurationEditorSite3 graphicEditorSite);

      /// <summary>
      /// Determines if an editor is currently open for a graphic.
      /// </summary>
      /// <param name="project">The name of the project containing the graphic.</param>
      /// <param name="graphicName">The name of the graphic.</param>
      /// <returns>True if the editor is open; otherwise false.</returns>
    bool IsEditorOpen(string project, string graphicName);

    /// <summary>
    /// Closes the editors for the specified graphics.
    /// </summary>
    /// <param name="project">The name of the project containing the graphics.</param>
    /// <param name="graphicNames">The names of the graphics.</param>
    void CloseEditors(string project, string[] graphicNames);

    /// <summary>
    /// Closes the editors for all graphics in the given project folder.
    /// </summary>
    /// <param name="project">The name of the project containing the graphics.</param>
    /// <param name="folderName">The name of the project folder containing the graphics.</param>
    void CloseEditors(string project, string folderName);

    /// <summary>
    /// Closes the editors for the specified graphics.
    /// </summary>
    /// <param name="project">The name of the project containing the graphics.</param>
    void CloseEditors(string project);

    /// <summary>
    /// Save all dirty editors in the named projects.
    /// </summary>
    /// <param name="projects">The names of projects to save.</param>
    /// <returns>
    /// True if all dirty editors were saved successfully; otherwise
    /// false.
    /// </returns>
    /// <remarks>
    /// <para>
    /// If the operation fails, some or all graphics may still have been saved successfully.
    /// </para>
    /// </remarks>
    bool SaveAll(string[] projects);

    /// <summary>
    /// Gets the objects in the named projects that have unsaved changes.
    /// </summary>
    /// <param name="projects">The names of projects to query.</param>
    /// <returns>The names of the graphics.</returns>
    /// <remarks>
    /// Graphics will only be returned if all of their open editors return true.
    /// For example, if a graphic is opened in two editors and only
    /// one of the editor instances is dirty, that graphic will not
    /// be returned.
    /// </remarks>
    string[] GetDirtyEditors(string[] projects);

    /// <summary>
    /// To allow opening new editors.
    /// </summary>
    void AllowNewEditors();
  }
  /// <summary>Provides a <see cref="IWin32Window">parent window</see> for a modal dialog.</summary>
  /// <remarks>
  /// AIG components are data-driven and support multiple versions of the host application.
  /// In some cases, accessing the parent window directly would cause dependencies on
  /// specific versions of the host application - to avoid this, we use this interface to
  /// abstract the lifetime of the parent window.
  /// </remarks>
  internal interface IParentWindowProvider {
    /// <summary>The unmanaged handle of the window to parent dialogs to.</summary>
    IntPtr WindowHandle { get; }
  }
}
