/*
 * Lists the genies in a project through a COM graphics builder created by its class id.
 * GetProjectGenies finds the .ctm files in the project folder and treats each file name as a
 * library. GetLibraryGenies then walks that library's objects with a first/next cursor. Both
 * methods are iterators, so no file or library is read until the caller enumerates, and each genie
 * comes out as a (library, genie) pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GraphicsBuilder;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    public class GenieBrowser : IGenieBrowser
    {
        private readonly IGraphicsBuilder2 _graphicsBuilder;
        
        public GenieBrowser()
        {
            var graphicsBuilderType = Type.GetTypeFromCLSID(new Guid("EB087A43-4189-46A9-8819-F717B9963C31"));
            // The cast needs the registered class to implement IGraphicsBuilder2.
            _graphicsBuilder = (IGraphicsBuilder2)Activator.CreateInstance(graphicsBuilderType);
        }
        
        public IEnumerable<Tuple<string, string>> GetProjectGenies(string projectName, string projectPath)
        {
            string ctmPattern = "*.ctm";
            // find ctm files.
            var ctmFiles = Directory.EnumerateFiles(projectPath, ctmPattern);
            var className = projectName;
            foreach (var ctmFile in ctmFiles)
            {
                var fileName = Path.GetFileNameWithoutExtension(ctmFile);
                var genies = GetLibraryGenies(className, fileName);
                foreach (var genie in genies)
                {
                    yield return genie;
                }
            }
        }

        private IEnumerable<Tuple<string, string>> GetLibraryGenies(string projectName, string libraryName)
        {
            string genieName;
            // LibraryFirstObject starts the cursor; a null name means the library has no further
            // objects.
            _graphicsBuilder.LibraryFirstObject(projectName, libraryName, 1, out genieName);
            while (genieName != null)
            {
                yield return Tuple.Create(libraryName, genieName);
                genieName = null;
                // Each call moves the builder's cursor to the next object, until it returns null.
                _graphicsBuilder.LibraryNextObject(out genieName);
            }
        }
    }
}
