// Stand-in for the AsyncEnumerator package (namespace System.Collections.Async), which no registry
// here serves. Only the members that WebInstaller calls: a producer hands each item to the consumer
// and waits for the consumer's callback before it goes on; Break() ends the producer where it stands.
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Collections.Async
{
    /// <summary>
    /// A sequence whose items are produced asynchronously.
    /// </summary>
    public interface IAsyncEnumerable<T>
    {
        Task ForEachAsync(Func<T, Task> action, CancellationToken cancellationToken = default(CancellationToken));

        Task ForEachAsync(Action<T> action, CancellationToken cancellationToken = default(CancellationToken));
    }

    /// <summary>
    /// Thrown inside a producer to end it: by Break(), or when its consumer stopped.
    /// </summary>
    public class AsyncEnumerationCanceledException : OperationCanceledException
    {
    }

    public sealed class AsyncEnumerator<T>
    {
        /// <summary>
        /// Handed to the producer: ReturnAsync passes an item on, Break ends the enumeration.
        /// </summary>
        public sealed class Yield
        {
            private readonly Func<T, Task> consumer;

            internal Yield(Func<T, Task> consumer)
            {
                this.consumer = consumer;
            }

            public Task ReturnAsync(T item)
            {
                return this.consumer(item);
            }

            public void Break()
            {
                throw new AsyncEnumerationCanceledException();
            }
        }
    }

    /// <summary>
    /// Runs its producer once for each enumeration, pushing every item to the consumer in order.
    /// </summary>
    public class AsyncEnumerable<T> : IAsyncEnumerable<T>
    {
        private readonly Func<AsyncEnumerator<T>.Yield, Task> producer;

        public AsyncEnumerable(Func<AsyncEnumerator<T>.Yield, Task> producer)
        {
            this.producer = producer;
        }

        public async Task ForEachAsync(Func<T, Task> action, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A failure of the consumer (or a cancellation) ends the producer as a Break would,
            // and is rethrown to the caller once the producer has stopped.
            Exception consumerError = null;
            var yield = new AsyncEnumerator<T>.Yield(async item =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await action(item).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    consumerError = e;
                    throw new AsyncEnumerationCanceledException();
                }
            });

            try
            {
                await this.producer(yield).ConfigureAwait(false);
            }
            catch (AsyncEnumerationCanceledException)
            {
            }

            if (consumerError != null)
            {
                ExceptionDispatchInfo.Capture(consumerError).Throw();
            }
        }

        public Task ForEachAsync(Action<T> action, CancellationToken cancellationToken = default(CancellationToken))
        {
            return this.ForEachAsync(item =>
            {
                action(item);
                return Task.CompletedTask;
            }, cancellationToken);
        }
    }
}
