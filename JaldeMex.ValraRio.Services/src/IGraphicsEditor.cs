/*
 * Editors are addressed by project and graphic name. CloseEditors closes by a graphic list, by
 * folder or for a whole project, and SaveAll and GetDirtyEditors take a list of projects.
 */
using JaldeMex.Graphics.Common;

namespace JaldeMex.ValraRio.Services
{
    public interface IGraphicsEditor
    {
        OpenEditorResult OpenEditor(string projectName, string graphicName);
        bool IsEditorOpen(string project, string graphicName);
        void CloseEditors(string project, string[] graphicNames);
        void CloseEditors(string project, string folderName);
        void CloseEditors(string project); 
        bool SaveAll(string[] projects);
        string[] GetDirtyEditors(string[] projects);
        void AllowNewEditors();
        void NotifyDbfImport(bool start);
        void Exit();
        void NotifyProjectRemoved(string project);
    }
}
