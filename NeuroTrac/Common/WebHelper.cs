/*
 * Runs HTTP work on the thread pool and delivers results through callbacks posted to the
 * SynchronizationContext that was current when the call was made, or run directly on the worker
 * thread when there was none. Each public method hands an async body to Run. Run creates a
 * Request, which is a CancellationTokenSource, passes the body its token and a post function, and
 * returns the Request as the handle. Every callback goes through Request.Call, which drops it once
 * the Request is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NeuroTrac.Common
{
    /// <summary>
    /// HTTP requests whose callbacks arrive on the caller's SynchronizationContext. Disposing the
    /// returned request cancels it, and no callback comes after that.
    /// </summary>
    public static class WebHelper
    {
        /// <summary>
        /// One client is shared by every request, and each request supplies its own cancellation
        /// token.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        public static IDisposable HttpGetAsync(string url, Action<string> onSuccess, Action<Exception> onError)
        {
            return Run(async (request, post) =>
            {
                using (var response = await http.GetAsync(url, request.Token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    post(() => onSuccess(body));
                }
            }, onError);
        }

        /// <summary>Downloads each url to its path; onProgress gets the percent of all files and the bytes so far.</summary>
        public static IDisposable HttpDownloadFilesAsync(Dictionary<string, string> files, Action onSuccess, Action<Exception> onError, Action<double, int> onProgress)
        {
            return Run(async (request, post) =>
            {
                int done = 0, bytes = 0;
                var buffer = new byte[81920];
                foreach (var file in files)
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body
                    // streams through one 81920-byte buffer, reused for every file, instead of
                    // being held in memory.
                    using (var response = await http.GetAsync(file.Key, HttpCompletionOption.ResponseHeadersRead, request.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        // A missing Content-Length gives 0, and that file then adds nothing to the
                        // percent until it has finished.
                        long length = response.Content.Headers.ContentLength ?? 0, read = 0;
                        // Creates the target's folder, after resolving a relative path against the
                        // current directory.
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file.Value)));
                        using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var target = File.Create(file.Value))
                        {
                            int count;
                            while ((count = await source.ReadAsync(buffer, 0, buffer.Length, request.Token).ConfigureAwait(false)) > 0)
                            {
                                await target.WriteAsync(buffer, 0, count, request.Token).ConfigureAwait(false);
                                read += count;
                                bytes += count;
                                // Finished files count whole and the current one counts by its
                                // fraction: with 2 files, the first done and 500 of 1000 bytes of
                                // the second read, (1 + 0.5) * 100 / 2 = 75.
                                double percent = (done + (length > 0 ? Math.Min(1.0, (double)read / length) : 0)) * 100 / files.Count;
                                // Copied for each chunk because the posted callback runs later,
                                // when bytes may already have grown.
                                int total = bytes;
                                post(() => onProgress(percent, total));
                            }
                        }
                    }
                    done++;
                }
                // An empty dictionary also reaches this point, so it reports 100 with 0 bytes and
                // succeeds without any request.
                int all = bytes;
                post(() => onProgress(100, all));
                post(onSuccess);
            }, onError);
        }

        private static IDisposable Run(Func<Request, Action<Action>, Task> work, Action<Exception> onError)
        {
            var request = new Request();
            // Captured on the calling thread, before Task.Run moves the work off it.
            var context = SynchronizationContext.Current;
            Action<Action> post = callback =>
            {
                if (context == null)
                    request.Call(callback);
                else
                    context.Post(_ => request.Call(callback), null);
            };
            Task.Run(async () =>
            {
                try
                {
                    await work(request, post).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Cancellation arrives here as an exception too, but Call drops this callback
                    // because the Request is already cancelled by then.
                    post(() => onError(e));
                }
            });
            return request;
        }

        private sealed class Request : CancellationTokenSource
        {
            public void Call(Action callback)
            {
                if (!IsCancellationRequested)
                    callback();
            }

            /// <summary>
            /// Disposing only cancels, and that is what makes Call skip every later callback.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                Cancel();
            }
        }
    }
}
