/*
 * Runs a small local HTTP server on a random port for each test and checks that WebHelper's
 * callback-based GET and multi-file download report bodies, failures, cancellation and progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using NeuroTrac.Common;
using Xunit;

namespace NeuroTrac.Tests
{
    public class WebHelperTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string url;

        /// <summary>Serves "/a" and "/b" with fixed bodies and anything else as 404.</summary>
        public WebHelperTests()
        {
            // Next excludes its upper bound, so the port lies from 20000 to 59999; a port already
            // in use makes Start throw.
            int port = new Random().Next(20000, 60000);
            url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // Path /a gets 100000 zero bytes, /b the five UTF-8 bytes of hello, and null
                    // marks every other path for a 404.
                    var body = context.Request.Url.AbsolutePath == "/a" ? new byte[100000] : context.Request.Url.AbsolutePath == "/b" ? "hello"u8.ToArray() : null;
                    context.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null)
                        context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            // Closing the listener ends the serving loop, whose IsListening check then turns
            // false.
            listener.Close();
        }

        [Fact]
        public async Task HttpGetAsync_GivesTheBodyOrTheFailure_AndNothingOnceCancelled()
        {
            var body = new TaskCompletionSource<string>();
            WebHelper.HttpGetAsync(url + "b", body.SetResult, body.SetException);
            Assert.Equal("hello", await body.Task);

            var missing = new TaskCompletionSource<string>();
            WebHelper.HttpGetAsync(url + "missing", missing.SetResult, missing.SetException);
            // The 404 reaches the error callback, so the task faults.
            await Assert.ThrowsAnyAsync<Exception>(() => missing.Task);

            bool called = false;
            // The returned handle is disposed at once; half a second later neither callback has
            // run.
            WebHelper.HttpGetAsync(url + "b", _ => called = true, _ => called = true).Dispose();
            await Task.Delay(500);
            Assert.False(called);
        }

        [Fact]
        public async Task HttpDownloadFilesAsync_SavesEachFileAndReportsAllBytes()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var files = new Dictionary<string, string> { { url + "a", Path.Combine(folder, "a.msi") }, { url + "b", Path.Combine(folder, "b.db") } };
            var done = new TaskCompletionSource<bool>();
            double percent = 0;
            int bytes = 0;

            WebHelper.HttpDownloadFilesAsync(files, () => done.SetResult(true), done.SetException, (p, b) => { percent = p; bytes = b; });

            Assert.True(await done.Task);
            Assert.Equal(100000, new FileInfo(files[url + "a"]).Length);
            Assert.Equal("hello", File.ReadAllText(files[url + "b"]));
            // The last progress report shows 100 percent and the bytes of both files, 100000 plus
            // 5, which is 100005.
            Assert.Equal(100, percent);
            Assert.Equal(100005, bytes);
        }
    }
}
