// Stand-in for the WampSharp client library (only the members this project uses).
// IAsyncDisposable itself is System.IAsyncDisposable (Microsoft.Bcl.AsyncInterfaces on netstandard2.0);
// this namespace holds only a helper, so "using System; using SystemEx;" stays unambiguous.
using System;
using System.Threading.Tasks;

namespace SystemEx
{
    public static class AsyncDisposable
    {
        /// <summary>
        /// An IAsyncDisposable that runs <paramref name="dispose"/> on every DisposeAsync call.
        /// </summary>
        public static IAsyncDisposable Create(Func<Task> dispose)
        {
            return new DelegateAsyncDisposable(dispose);
        }

        private sealed class DelegateAsyncDisposable : IAsyncDisposable
        {
            private readonly Func<Task> dispose;

            public DelegateAsyncDisposable(Func<Task> dispose)
            {
                this.dispose = dispose;
            }

            public ValueTask DisposeAsync()
            {
                return new ValueTask(dispose());
            }
        }
    }
}
