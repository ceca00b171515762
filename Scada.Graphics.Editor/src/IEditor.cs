using System;
using JaldeMex.Graphics.Common;

namespace JaldeMex.Graphics.Editor {
    /// <summary>Exposes common graphic-editor functionality.</summary>
  internal interface IEditor : IDisposable {
    /// <summary>Invoked when the editor is closed.</summary>
    event EventHandler Closed;
    
      /// <summary>The name of the project.</summary>
    string Project { get; }
    
      /// <summary>Identifies the graphic.</summary>
    ObjectDetails ObjectInfo { get; }
    
      /// <summary>Indicates if the editor has a window displayed modally.</summary>
    bool HasModalDialog { get; }
    
      /// <summary>Indicates if the graphic has unsaved changes.</summary>
    bool IsDirty { get; }
    
      /// <summary>Initializes and opens the editor.</summary>
      /// <param name="readOnly">
      /// True to open the graphic read-only (without write-access); false to open with
      /// write-access.
      /// </param>
      /// <param name="showAndActivate">If this is false, do not call <see cref="ShowAndActivate" />.</param>
      /// <returns>Success or failure.</returns>
    bool Open(bool readOnly, bool showAndActivate);

      /// <summary>Saves the graphic and closes the editor.</summary>
      /// <remarks>
      /// If the document has unsaved changes, this will prompt the user to save them.
      /// </remarks>
    void SaveAndClose();

      /// <summary>Activates the editor and displays it above all other windows.</summary>
    void ShowAndActivate();

      /// <summary>Closes the editor.</summary>
      /// <remarks>If the graphic is dirty, it is saved first.</remarks>
    void Close();

      /// <summary>Should be called when the name of the graphic changes.</summary>
      /// <param name="name">The new name</param>
    void OnRenamed(string name);

      /// <summary>Mark the graphic as having unsaved changes.</summary>
    void MakeDirty();
  }
}
