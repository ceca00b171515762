using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Configurator.Tests")]
