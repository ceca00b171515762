// Stands in for the graphics editor's COM server (coclass GraphicsBuilder, CLSID
// EB087A43-4189-46A9-8819-F717B9963C31), a host program not in the repository. Without the editor
// no page is open and no genie library is loaded, so it reports exactly that. On Windows without the
// graphics editor, "regasm /codebase GraphicsBuilder.dll" registers it under the editor's CLSID, so
// GenieBrowser's activation by CLSID finds it.
using System;
using System.Runtime.InteropServices;

namespace GraphicsBuilder
{
    [ComVisible(true)]
    [Guid("EB087A43-4189-46A9-8819-F717B9963C31")]
    [ClassInterface(ClassInterfaceType.None)]
    public class GraphicsBuilder : IGraphicsBuilder2
    {
        public void LibraryFirstObject(string bstrProject, string bstrLibrary, int nType, out string pbstrObject)
        {
            pbstrObject = null;
        }

        public void LibraryNextObject(out string pbstrObject)
        {
            pbstrObject = null;
        }

        public int PageActiveWindowHandle()
        {
            return 0;
        }

        public void LibraryObjectPlace(string bstrProject, string bstrLibrary, string bstrObject, int nType, bool bModal)
        {
            throw new InvalidOperationException("No graphics page is open.");
        }

        public void LibraryObjectPutProperty(string bstrProperty, string bstrValue)
        {
            throw new InvalidOperationException("No genie has been placed.");
        }

        public void LibraryObjectFirstPropertyEx(string bstrProject, string bstrLibrary, string bstrElement, out string pbstrPropertyName, out string pbstrPropertyValue)
        {
            throw new InvalidOperationException($"Genie {bstrProject}.{bstrLibrary}.{bstrElement} is not in a loaded library.");
        }

        public void LibraryObjectNextPropertyEx(out string pbstrPropertyName, out string pbstrPropertyValue)
        {
            pbstrPropertyName = null;
            pbstrPropertyValue = null;
        }
    }
}
