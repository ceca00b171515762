using System.Runtime.CompilerServices;

// On net10.0 the task classes named Task are internal (see Tasks/Task.cs); the transport layer built on this
// assembly still creates them.
[assembly: InternalsVisibleTo("Torleren.Platform.Transport")]
