/*
 * Runs network work off the game's main thread and hands its outcome back to it. Run starts the
 * work on the thread pool; its result or its failure waits in a queue until the plugin's next frame
 * calls RunHandedBack on the main thread. Whatever belongs to a plugin lifetime that has ended is
 * dropped there instead of run.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace dorraTro.Utils
{
    /// <summary>
    /// The game's objects may only be touched on the main thread, so the answers of background
    /// requests are taken in there, one frame later.
    /// </summary>
    internal static class Background
    {
        /// <summary>Outcomes waiting for the main thread, each with the lifetime it belongs to.</summary>
        private static readonly ConcurrentQueue<Tuple<CancellationToken, Action>> HandedBack = new ConcurrentQueue<Tuple<CancellationToken, Action>>();

        public static void Run<T>(CancellationToken lifetime, Func<CancellationToken, Task<T>> work, Action<T> done, Action<Exception> failed)
        {
            Task.Run(async () =>
            {
                Action next;
                try
                {
                    T result = await work(lifetime).ConfigureAwait(false);
                    next = () => done(result);
                }
                catch (Exception error)
                {
                    next = () => failed(error);
                }

                HandedBack.Enqueue(Tuple.Create(lifetime, next));
            });
        }

        /// <summary>Runs, on the main thread, every outcome that has come back since the last frame.</summary>
        public static void RunHandedBack()
        {
            Tuple<CancellationToken, Action> item;
            while (HandedBack.TryDequeue(out item))
            {
                if (!item.Item1.IsCancellationRequested)
                {
                    item.Item2();
                }
            }
        }
    }
}
