using System;
using System.Reactive.Disposables;

namespace HeroscapeCardManager;

/// <summary>
/// Extension methods for working with <see cref="CompositeDisposable"/> in reactive patterns.
/// </summary>
internal static class DisposableExtensions
{
    /// <summary>
    /// Adds an <see cref="IDisposable"/> subscription to a <see cref="CompositeDisposable"/> and returns the item.
    /// </summary>
    /// <typeparam name="T">The type of the disposable item, which must implement <see cref="IDisposable"/>.</typeparam>
    /// <param name="item">The disposable subscription to add.</param>
    /// <param name="compositeDisposable">The composite disposable container.</param>
    /// <returns>The original disposable item, allowing for method chaining.</returns>
    /// <remarks>
    /// All disposable subscriptions are automatically cleaned up when the composite disposable is disposed.
    /// </remarks>
    public static T DisposeWith<T>(this T item, CompositeDisposable compositeDisposable) where T : IDisposable
    {
        // Adding to a composite that is already disposed disposes the item at once, so a late
        // subscription does not stay alive. A null item makes Add throw.
        compositeDisposable.Add(item);
        // Returning the same item keeps the call chainable.
        return item;
    }
}
