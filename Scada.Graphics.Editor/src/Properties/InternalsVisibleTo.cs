using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("GraphicsEditor.Tests")]
