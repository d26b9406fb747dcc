/*
 * Starts a web host process for a named site on a fixed local port, waits until the port accepts
 * connections, and then exchanges JSON with it. Call serializes a request body and deserializes
 * the reply with DataContractJsonSerializer, while Get returns the raw status and text. P1Host and
 * P2Host bind two sites to different ports, and Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

namespace Backend.Tests
{
    /// <summary>
    /// Runs a web app of this repository in stubs/WebHost, as the README starts it, on a port of
    /// its own, and talks JSON to it.
    /// </summary>
    public abstract class WebHostFixture : IDisposable
    {
        private readonly Process host;
        public readonly string BaseAddress;

        protected WebHostFixture(string site, int port)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Backend.sln"))) root = Path.GetDirectoryName(root);
            host = Process.Start(new ProcessStartInfo("mono", "stubs/WebHost/bin/Debug/net48/WebHost.exe " + site + " " + port)
            {
                WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true
            });
            // Standard output is redirected and read asynchronously into an empty handler, so the
            // host does not block on a full output pipe.
            host.OutputDataReceived += (s, e) => { };
            host.BeginOutputReadLine();
            BaseAddress = "http://127.0.0.1:" + port + "/";
            // Polls up to 300 times, 100 ms apart (about 30 seconds), until a TCP connection
            // succeeds; only then is the host treated as started.
            for (int i = 0; i < 300; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException(site + " did not start");
        }

        public T Call<T>(string method, string path, object body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseAddress + path);
            request.Method = method;
            if (body != null)
            {
                request.ContentType = "application/json";
                using (var stream = request.GetRequestStream())
                    new DataContractJsonSerializer(body.GetType()).WriteObject(stream, body);
            }
            // A non-success status makes GetResponse throw a WebException, which Call lets
            // propagate; the reply is read in full before it is deserialized as T.
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                var text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(text)));
            }
        }

        /// <summary>
        /// The status and body text of a GET with the given Accept header.
        /// </summary>
        public HttpStatusCode Get(string path, string accept, out string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseAddress + path);
            request.Accept = accept;
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            {
                body = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                return response.StatusCode;
            }
        }

        public void Dispose()
        {
            // Kills the host only if it is still running.
            if (!host.HasExited) host.Kill();
        }
    }

    public class P1Host : WebHostFixture
    {
        /// <summary>
        /// Each fixture runs its own site on its own port, 18081 here and 18082 for P2Host.
        /// </summary>
        public P1Host() : base("StorageManagerIisHostedService", 18081) { }
    }

    public class P2Host : WebHostFixture
    {
        public P2Host() : base("MdbStorageManagerWcfRestService", 18082) { }
    }
}
