/*
 * Runs an asynchronous HTTP handler to completion on the request thread, so the call behaves
 * synchronously. ProcessRequest installs a private SynchronizationContext that turns each Post
 * into an entry in a shared queue, then starts the async handler. It loops, waiting up to one
 * second for either completion or queued work, and runs queued callbacks on this thread until the
 * async result signals. Afterwards it restores the previous context and calls EndProcessRequest.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Web;

namespace Privobex.ProGet.WebApplication
{
    // this class is basically a combination and simplification of the following:
    // https://www.codeguru.com/columns/dotnet/implementing-a-simple-custom-synchronizationcontext.html
    // https://github.com/aspnet/mvc/issues/8841#issuecomment-522763774
    // .NET 4.5 on Linux does not implement a SynchronzationContext that works unless
    // a UI thread is present.

    internal sealed class SynchronizedAsyncHandler : IHttpHandler
    {
        private readonly IHttpAsyncHandler asyncHandler;
        /// <summary>
        /// Holds callbacks posted by the context; only the ProcessRequest loop dequeues and runs
        /// them.
        /// </summary>
        private readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        private SynchronizationContextThatWorksOnLinux syncContext;
        /// <summary>
        /// Signaled while the queue holds work; a new event is created for each request.
        /// </summary>
        private ManualResetEventSlim actionReady;

        public SynchronizedAsyncHandler(IHttpAsyncHandler asyncHandler)
        {
            this.asyncHandler = asyncHandler;
        }
        /// <summary>
        /// Not reusable because the queue, event and context fields belong to one request at a
        /// time.
        /// </summary>
        public bool IsReusable => false;

        public void ProcessRequest(HttpContext context)
        {
            IAsyncResult asyncResult = null;
            var callingContext = SynchronizationContext.Current;

            try
            {
                using (actionReady = new ManualResetEventSlim())
                {
                    syncContext = new SynchronizationContextThatWorksOnLinux(this);
                    // Set before BeginProcessRequest so awaits inside the handler capture this
                    // context and post their continuations back to this loop.
                    SynchronizationContext.SetSynchronizationContext(syncContext);
                    asyncResult = asyncHandler.BeginProcessRequest(context, null, null);
                    do
                    {
                        // Index 0 means the handler finished and index 1 means work was queued; a
                        // timeout returns WaitHandle.WaitTimeout and simply loops again.
                        int result = WaitHandle.WaitAny(new WaitHandle[] { asyncResult.AsyncWaitHandle, actionReady.WaitHandle }, 1000);
                        while (queue.TryDequeue(out Action action))
                        {
                            action();
                        }

                        // Resetting under the lock, and only when empty, pairs with the locked Set
                        // in QueueTask so an action enqueued just after draining leaves the event
                        // signaled.
                        lock (queue)
                        {
                            if (queue.IsEmpty)
                                actionReady.Reset();
                        }

                        // The break comes after draining, so callbacks queued before completion
                        // still run.
                        if (result == 0)
                            break;

                    } while (true);
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(callingContext);
                // A null result means BeginProcessRequest never returned, so there is nothing to
                // end.
                if (asyncResult != null)
                    asyncHandler.EndProcessRequest(asyncResult);
            }
        }

        private void QueueTask(Action action)
        {
            queue.Enqueue(action);
            lock (queue)
            {
                actionReady.Set();
            }
        }

        private sealed class SynchronizationContextThatWorksOnLinux : SynchronizationContext
        {
            private readonly SynchronizedAsyncHandler handler;

            public SynchronizationContextThatWorksOnLinux(SynchronizedAsyncHandler handler)
            {
                this.handler = handler;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                handler.QueueTask(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                throw new NotSupportedException();
            }
        }
    }
}
