// Stands in for the interop declaration of the graphics editor's automation interface (its COM
// server is not in the repository): the members the equipment editor calls.
namespace GraphicsBuilder
{
    public interface IGraphicsBuilder
    {
        void LibraryFirstObject(string bstrProject, string bstrLibrary, int nType, out string pbstrObject);

        void LibraryNextObject(out string pbstrObject);

        int PageActiveWindowHandle();

        void LibraryObjectPlace(string bstrProject, string bstrLibrary, string bstrObject, int nType, bool bModal);

        void LibraryObjectPutProperty(string bstrProperty, string bstrValue);
    }
}
