/*
 * Tests AlririoHTTP's description and package downloads by making a local HttpListener the default
 * web proxy and answering each request from a queue of canned responses. The constructor starts
 * the listener and a background serving thread, and Dispose closes the listener, which ends that
 * thread. Parallel tests are off for the whole assembly because DefaultWebProxy is process-wide
 * and UpdateRunTests wipes a fixed data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using Updater2_SP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater2_SP.Tests
{
    //Calls AlririoHTTP's two requests, or runs Updater2_SP.exe, through a listener that the program reaches as its proxy, as it reaches the update server
    public class AlririoHTTPTests : IDisposable
    {
        private const string Xml = "<FixpackExtension><Superprogram><VERSION>3</VERSION></Superprogram></FixpackExtension>";
        private readonly HttpListener listener = new HttpListener();
        private readonly string package = Path.GetTempFileName();
        private readonly int port = UpdateRunTests.FreePort();
        /// <summary>
        /// Each queued action answers exactly one request. The lock is needed because tests enqueue
        /// on their own thread while Serve dequeues on the background one.
        /// </summary>
        private readonly Queue<Action<HttpListenerResponse>> answers = new Queue<Action<HttpListenerResponse>>();

        public AlririoHTTPTests()
        {
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            // Every WebRequest in this process, AlririoHTTP's included, now goes to the listener,
            // so the updates.example host in the URLs is never resolved.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
            File.Delete(package);
        }

        //answers the requests in turn, each with the next queued answer, until the listener closes
        private void Serve()
        {
            // Closing the listener makes GetContext throw, which ends the loop. Dequeue on an
            // empty queue throws as well, so a test must queue an answer before each request it
            // triggers.
            try
            {
                while (true)
                {
                    HttpListenerResponse response = listener.GetContext().Response;
                    lock (answers)
                    {
                        answers.Dequeue()(response);
                    }
                }
            }
            catch (Exception) { }
        }

        //queues the answer to the next request: the ALURC and the body, gzip-encoded or not, chunked (no Content-Length) or not
        private void Answer(string alurc, string body, bool gzip, bool chunked)
        {
            lock (answers)
            {
                answers.Enqueue(response =>
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    response.AddHeader("ALURC", alurc);
                    if (gzip)
                    {
                        MemoryStream compressed = new MemoryStream();
                        using (GZipStream zip = new GZipStream(compressed, CompressionMode.Compress, true))
                        {
                            zip.Write(bytes, 0, bytes.Length);
                        }
                        bytes = compressed.ToArray();
                        response.AddHeader("Content-Encoding", "gzip");
                    }
                    // With chunked on, no Content-Length is sent, so the client must read to the
                    // end of the chunked stream to get the whole body.
                    response.SendChunked = chunked;
                    if (!chunked)
                    {
                        response.ContentLength64 = bytes.Length;
                    }
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    response.Close();
                });
            }
        }

        /// <summary>
        /// Returns the description text. The out values are dropped.
        /// </summary>
        private static string Description()
        {
            string errMsg, reSeq;
            int httpReturnCode;
            return AlririoHTTP.GetPlatformInfo("http://updates.example/ALU2/fpex_sp.xml", "UA", "A", "SN", "1", "none", String.Empty, out errMsg, out reSeq, out httpReturnCode);
        }

        /// <summary>
        /// Writes the body into the temp file package and returns the result code. The tests expect
        /// 0 for ALURC 0 and -1 for ALURC 303.
        /// </summary>
        private int Package()
        {
            string errMsg, reSeq;
            int httpReturnCode;
            return AlririoHTTP.GetPlatformInfoV2("http://updates.example/ALU2/updater2_sp.xml", "UA", "A", "SN", "1", package, String.Empty, out errMsg, out reSeq, out httpReturnCode);
        }

        [Fact]
        public void DescriptionIsReadWhole()
        {
            Answer("0", Xml, false, false);
            Assert.Equal(Xml, Description());

            // The body is sent with a leading UTF-8 byte order mark, gzip and chunked. The
            // expected value has no mark, so the read must strip it.
            Answer("0", "\uFEFF" + Xml, true, true);
            Assert.Equal(Xml, Description());
        }

        [Fact]
        public void PackageIsWrittenWhole()
        {
            Answer("0", Xml, false, false);
            Assert.Equal(0, Package());
            Assert.Equal(Xml, File.ReadAllText(package));

            // A different body from the first answer makes a stale file from the first download
            // fail the check.
            Answer("0", Xml + "2", true, true);
            Assert.Equal(0, Package());
            Assert.Equal(Xml + "2", File.ReadAllText(package));
        }

        [Fact]
        public void EarlyAnswersLeaveTheNextRequestWorking()
        {
            // An empty body and then an error code come first. The last request checks that
            // neither left later reads broken.
            Answer("0", String.Empty, false, false);
            Assert.Equal(String.Empty, Description());

            Answer("303", String.Empty, false, false);
            Assert.Equal(-1, Package());

            Answer("0", Xml, false, false);
            Assert.Equal(Xml, Description());
        }

        [Fact]
        public void FailedPackageDownloadIsTriedAgainNextRun()
        {
            if (Directory.Exists(UpdateRunTests.DataFolder))
            {
                Directory.Delete(UpdateRunTests.DataFolder, true);
            }
            // The answers are queued in the updater's request order: the gzip description, then a
            // 503 for the package. The assert checks that no description is kept after the package
            // fails.
            Answer("0", Xml, true, false);
            Answer("503", String.Empty, false, false);

            UpdateRunTests.RunUpdater(port);

            Assert.False(File.Exists(UpdateRunTests.FpexPath));
        }
    }
}
