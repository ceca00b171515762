using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("IdeServices.Tests")]
[assembly: InternalsVisibleTo("IdeControls.Tests")]
