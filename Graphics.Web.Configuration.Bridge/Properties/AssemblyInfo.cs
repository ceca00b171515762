[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MixedMode.Tests")]
