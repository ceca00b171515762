using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("IdeServices.Tests")]
