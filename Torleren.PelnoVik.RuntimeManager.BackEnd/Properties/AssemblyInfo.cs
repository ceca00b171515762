using System.Reflection;

// The back end checks its own file version against the compiler version of a deployed project.
[assembly: AssemblyVersion("8.40.0.0")]
[assembly: AssemblyFileVersion("8.40.0.0")]
