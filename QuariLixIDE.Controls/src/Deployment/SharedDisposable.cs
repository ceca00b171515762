using System;
using System.Threading;

namespace JaldeMex.ValraRio.Controls.Deployment
{
  /// <summary>
  /// Represents a reference counted wrapper around a disposable object.
  /// </summary>
  /// <typeparam name="T">
  /// The disposable type.
  /// </typeparam>
  public sealed class SharedDisposable<T> : IDisposable where T : IDisposable
  {
    /// <summary>
    /// Starts at 1 for the reference created by the constructor; Content is disposed when it
    /// reaches 0.
    /// </summary>
    private int count;

    public SharedDisposable(T content)
    {
      Content = content;
      count = 1;
    }

    /// <summary>
    /// The reference counted content.
    /// </summary>
    public T Content { get; private set; }

    /// <summary>
    /// Disposes this reference, cleaning up the <see cref="Content" /> if this was the final reference.
    /// </summary>
    /// <remarks>
    /// Disposing the final reference resets the <see cref="Content" /> to its default value. This reference will be invalid
    /// after the last reference has been disposed.
    /// </remarks>
    public void Dispose()
    {
      // Only the call that brings the count to exactly 0 disposes Content; any further Dispose
      // calls push the count below 0 and do nothing.
      if (Interlocked.Decrement(ref count) == 0)
      {
         Content.Dispose(); Content = default(T);
      }
    }

    /// <summary>
    /// Creates a new reference of this object, and increments the reference count.
    /// </summary>
    /// <returns>A new <see cref="SharedDisposable{T}" /> referencing the same <see cref="Content"/>.</returns>
    public SharedDisposable<T> Clone()
    {
      // Returns this same instance, so every clone shares one counter and each clone needs its own
      // Dispose call.
      Interlocked.Increment(ref count);
      return this;
    }
  }
}
