/*
 * Provides a small Select operator for `IObservable` without a reactive library. Subscribing wraps
 * the observer in an adapter that maps each value before forwarding it. Completion and errors pass
 * through unchanged. The source's subscription handle is returned as is, so disposing it ends the
 * mapping too.
 */
using System;

namespace ViseNotes.App;

internal static class ObservableSelect
{
    public static IObservable<TOut> Select<TIn, TOut>(this IObservable<TIn> source, Func<TIn, TOut> map)
        => new Mapped<TIn, TOut>(source, map);

    private sealed class Mapped<TIn, TOut> : IObservable<TOut>
    {
        private readonly IObservable<TIn> _source;
        private readonly Func<TIn, TOut> _map;

        public Mapped(IObservable<TIn> source, Func<TIn, TOut> map)
        {
            _source = source;
            _map = map;
        }

        public IDisposable Subscribe(IObserver<TOut> observer) => _source.Subscribe(new Obs(observer, _map));

        private sealed class Obs : IObserver<TIn>
        {
            private readonly IObserver<TOut> _inner;
            private readonly Func<TIn, TOut> _map;

            public Obs(IObserver<TOut> inner, Func<TIn, TOut> map)
            {
                _inner = inner;
                _map = map;
            }

            public void OnCompleted() => _inner.OnCompleted();
            public void OnError(Exception error) => _inner.OnError(error);
            /// <summary>
            /// An exception thrown by the map goes back to the source's `OnNext` caller and is not
            /// routed to `OnError`.
            /// </summary>
            public void OnNext(TIn value) => _inner.OnNext(_map(value));
        }
    }
}
