// Lets the tests reach Module1, whose functions are internal.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Parts.Tests")]
