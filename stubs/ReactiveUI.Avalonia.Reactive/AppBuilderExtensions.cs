// Stand-in for the ReactiveUI.Avalonia.Reactive package (not served here): only UseReactiveUI,
// which points ReactiveUI's main-thread scheduler at Avalonia's UI thread.
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Threading;
using ReactiveUI;

namespace ReactiveUI.Avalonia.Reactive;

public static class AppBuilderExtensions
{
    public static AppBuilder UseReactiveUI(this AppBuilder builder, Action<AppBuilder> configure) =>
        builder.AfterPlatformServicesSetup(b =>
        {
            RxApp.MainThreadScheduler = AvaloniaScheduler.Instance;
            configure(b);
        });
}

/// <summary>Runs scheduled work on Avalonia's UI thread; delayed work through a DispatcherTimer.</summary>
public sealed class AvaloniaScheduler : LocalScheduler
{
    public static readonly AvaloniaScheduler Instance = new();

    public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
    {
        var inner = new SingleAssignmentDisposable();
        var delay = Scheduler.Normalize(dueTime);
        if (delay == TimeSpan.Zero)
        {
            if (Dispatcher.UIThread.CheckAccess())
                inner.Disposable = action(this, state);
            else
                Dispatcher.UIThread.Post(() => { if (!inner.IsDisposed) inner.Disposable = action(this, state); });
            return inner;
        }
        IDisposable? timer = null;
        Dispatcher.UIThread.Post(() =>
        {
            if (inner.IsDisposed) return;
            timer = DispatcherTimer.RunOnce(() => { if (!inner.IsDisposed) inner.Disposable = action(this, state); }, delay);
        });
        return new CompositeDisposable(inner, Disposable.Create(() => Dispatcher.UIThread.Post(() => timer?.Dispose())));
    }
}
