/*
 * An exception that records which window type had no handle, both in its message text and in the
 * Type property.
 */
using System;

namespace JaldeMex.ValraRio.Services
{
    public class WindowHandleNotFoundException : Exception
    {
        public WindowHandleNotFoundException(AppWindowType type) : base($"Cannot get window handle for type {type}")
        {
            Type = type;
        }

        public AppWindowType Type { get; private set;  }
    }
}
