using System.Runtime.CompilerServices;

// The tests reach the cache lock and the cache store, which the connector uses internally.
[assembly: InternalsVisibleTo("Composition.Tests")]
