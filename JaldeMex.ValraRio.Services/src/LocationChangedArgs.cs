/*
 * Event arguments for a change of location. One type is raised before the move and carries the
 * previous and next targets plus a cancel flag that handlers can set. The other is raised after
 * the move and can also carry a parameter dictionary.
 */
using System;
using System.Collections.Generic;

namespace JaldeMex.ValraRio.Services
{
    public class LocationChangingEventArgs : EventArgs
    {
        public LocationChangingEventArgs(INavigatable previous, INavigatable next)
        {
            this.Previous = previous;
            this.Next = next;
        }

        public INavigatable Previous { get; private set; }
        public INavigatable Next { get; private set; }
        /// <summary>
        /// This is the only property a handler can write, so it is how a handler passes a
        /// cancellation back to the code that raised the event.
        /// </summary>
        public bool IsCancelled { get; set; }
    }

    public class LocationChangedEventArgs : EventArgs
    {
        public LocationChangedEventArgs(INavigatable previous, INavigatable next)
        {
            this.Previous = previous;
            this.Next = next;
        }

        /// <summary>
        /// When the two-argument constructor is used instead, Parameters stays null.
        /// </summary>
        public LocationChangedEventArgs(INavigatable previous, INavigatable next, IDictionary<string, object> parameters) : this(previous, next)
        {
            this.Parameters = parameters;
        }

        public INavigatable Previous { get; private set; }
        public INavigatable Next { get; private set; }
        public IDictionary<string, object> Parameters { get; private set; }
    }
}
