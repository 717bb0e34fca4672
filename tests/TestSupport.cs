using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using WebInstaller.Theming;
using Xunit;

// The tests share the registry, the working folder and the program's statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebInstaller.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// Under Mono the theme manager's first use throws, as applying a theme needs WPF; it is
        /// created by then and works afterwards.
        /// </summary>
        public static ApplicationThemeManager Theme
        {
            get
            {
                try
                {
                    return ApplicationThemeManager.Current;
                }
                catch (TypeLoadException)
                {
                    return ApplicationThemeManager.Current;
                }
            }
        }

        public static string NewTempDirectory()
        {
            var directory = Path.Combine(Path.GetTempPath(), "WebInstallerTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>
        /// The signature the vendor publishes for a package: RSA over the SHA-512 digest of the file,
        /// with the test key whose public half is embedded in the program.
        /// </summary>
        public static string Sign(string file)
        {
            using (var rsa = new RSACryptoServiceProvider())
            using (var sha = SHA512.Create())
            using (var stream = File.OpenRead(file))
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "private.key")));
                return Convert.ToBase64String(rsa.SignData(sha.ComputeHash(stream), CryptoConfig.MapNameToOID("SHA512")));
            }
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers the paths it was given and records every request.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, string> _responses = new Dictionary<string, string>();
        private readonly List<Uri> _requests = new List<Uri>();

        public LocalServer()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            BaseUri = new Uri($"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/");
            port.Stop();
            _listener.Prefixes.Add(BaseUri.ToString());
            _listener.Start();
            Task.Run(Serve);
        }

        public Uri BaseUri { get; }

        public List<Uri> Requests
        {
            get
            {
                lock (_requests)
                    return new List<Uri>(_requests);
            }
        }

        public void Answer(string path, string body)
        {
            lock (_responses)
                _responses[path] = body;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                string body;
                lock (_requests)
                    _requests.Add(context.Request.Url);
                lock (_responses)
                    _responses.TryGetValue(context.Request.Url.AbsolutePath, out body);
                context.Response.StatusCode = body == null ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
