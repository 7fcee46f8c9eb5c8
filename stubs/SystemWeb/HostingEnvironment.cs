// Stand-in for System.Web.Hosting (ASP.NET): HostingEnvironment.QueueBackgroundWorkItem, run on the thread pool.
using System;
using System.Diagnostics;
using System.Threading;

namespace System.Web.Hosting
{
    public static class HostingEnvironment
    {
        private static readonly CancellationTokenSource Shutdown = new CancellationTokenSource();

        /// <summary>Runs the work item in the background on the thread pool; as in ASP.NET, an exception it throws is
        /// logged (Trace) and does not end the process.</summary>
        public static void QueueBackgroundWorkItem(Action<CancellationToken> workItem)
        {
            if (workItem == null)
            {
                throw new ArgumentNullException("workItem");
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    workItem(Shutdown.Token);
                }
                catch (Exception e)
                {
                    Trace.TraceError(e.ToString());
                }
            });
        }
    }
}
