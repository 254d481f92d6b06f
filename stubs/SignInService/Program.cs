// Stand-in for Microsoft's sign-in service (Microsoft Entra ID, login.microsoftonline.com) and Microsoft Graph
// (graph.microsoft.com), which cannot be reached here. It is an HTTP proxy on 127.0.0.1: code reaches the two services
// through it the way a deployment reaches them through a proxy (https_proxy=http://127.0.0.1:<port>). It accepts
// CONNECT to login.microsoftonline.com:443 and graph.microsoft.com:443 only, answers TLS there with certificates of its
// own certificate authority, and serves the requests inside: the sign-in endpoints in Login.cs, Graph in Graph.cs, both
// from the stand-in tenant's tenant.json.
//
//   dotnet SignInService.dll [--port <port>] [--root <stand-in root>] [--home <folder>] [--parent <process id>]
//
// --port: the port to listen on (0, the default, takes a free one); the first line written is
//   "SignInService listening on 127.0.0.1:<port>". --root: the stand-in tenant's folder (else O365_STANDIN_ROOT, else
//   a folder standin next to the program). --home: where the authority is kept (else SIGNIN_STANDIN_HOME, else the
//   user's SignInStandIn folder under the local application data, so that the stand-ins of all checkouts on a machine
//   share one authority: cert-sync drops from Mono's trust what the list it is given does not hold); at its first
//   start the stand-in makes there, in authority/, its certificate authority, the TLS certificates of the two hosts
//   and the key that signs tokens, and at every start it has Mono (cert-sync --user) and .NET (the CurrentUser Root
//   store) trust the authority. It runs until it is stopped, or until the process named by --parent (the program that
//   started it for its own use) has ended.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SignInService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string root = Environment.GetEnvironmentVariable("O365_STANDIN_ROOT");
            string home = Environment.GetEnvironmentVariable("SIGNIN_STANDIN_HOME");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--root": root = args[i + 1]; break;
                    case "--home": home = args[i + 1]; break;
                    case "--parent": WatchParent(int.Parse(args[i + 1])); break;
                    default: Console.Error.WriteLine("usage: SignInService [--port <port>] [--root <stand-in root>] [--home <folder>] [--parent <process id>]"); return 2;
                }
            }
            string programFolder = AppContext.BaseDirectory;
            Tenant.Root = string.IsNullOrEmpty(root) ? Path.Combine(programFolder, "standin") : root;
            if (string.IsNullOrEmpty(home)) home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SignInStandIn");
            var authority = Authority.LoadOrCreate(Path.Combine(home, "authority"));
            authority.Trust();
            Login.Authority = authority;

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SignInService listening on 127.0.0.1:{0}", ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client, authority));
            }
        }

        static readonly string[] Hosts = { Login.Host, Graph.Host };

        /// <summary>Ends this process once the parent process has ended.</summary>
        static void WatchParent(int parent)
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        using (var process = System.Diagnostics.Process.GetProcessById(parent))
                        {
                            if (process.HasExited) break;
                        }
                    }
                    catch (ArgumentException)
                    {
                        break;
                    }
                    await Task.Delay(1000);
                }
                Environment.Exit(0);
            });
        }

        /// <summary>One client connection: a CONNECT to one of the two hosts, then HTTP requests inside TLS.</summary>
        static void Serve(TcpClient client, Authority authority)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    string[] head = ReadHead(stream);
                    if (head == null) return;
                    string[] line = head[0].Split(' ');
                    string host = line.Length == 3 && line[0] == "CONNECT" && line[1].EndsWith(":443") ? line[1].Substring(0, line[1].Length - 4).ToLowerInvariant() : null;
                    if (Array.IndexOf(Hosts, host) < 0)
                    {
                        Write(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                    using (var tls = new SslStream(stream, false))
                    {
                        tls.AuthenticateAsServer(authority.ServerCertificate(host));
                        while (ServeRequest(tls, host)) { }
                    }
                }
                catch (IOException) { }
                catch (SocketException) { }
                catch (System.Security.Authentication.AuthenticationException e)
                {
                    Console.Error.WriteLine("TLS refused: " + e.Message);
                }
            }
        }

        /// <summary>Reads one request, answers it, and tells whether the connection stays open.</summary>
        static bool ServeRequest(Stream stream, string host)
        {
            string[] head = ReadHead(stream);
            if (head == null) return false;
            string[] line = head[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < head.Length; i++)
            {
                int colon = head[i].IndexOf(':');
                if (colon > 0) headers[head[i].Substring(0, colon).Trim()] = head[i].Substring(colon + 1).Trim();
            }
            if (headers.TryGetValue("Expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            byte[] body = new byte[headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0];
            for (int read = 0; read < body.Length;)
            {
                int n = stream.Read(body, read, body.Length - read);
                if (n == 0) return false;
                read += n;
            }
            var request = new Request { Method = line[0], Target = line.Length > 1 ? line[1] : "/", Headers = headers, Body = Encoding.UTF8.GetString(body) };
            Response response;
            try
            {
                response = host == Login.Host ? Login.Answer(request) : Graph.Answer(request);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response = Response.Json(500, "{\"error\":{\"code\":\"generalException\",\"message\":\"" + e.Message.Replace("\"", "'") + "\"}}");
            }
            byte[] content = Encoding.UTF8.GetBytes(response.Body ?? string.Empty);
            var text = new StringBuilder();
            text.AppendFormat("HTTP/1.1 {0} {1}\r\n", response.Status, ((HttpStatusCode)response.Status).ToString());
            text.AppendFormat("Content-Type: {0}\r\nContent-Length: {1}\r\n", response.ContentType, content.Length);
            if (response.Location != null) text.AppendFormat("Location: {0}\r\n", response.Location);
            text.Append("\r\n");
            Write(stream, text.ToString());
            stream.Write(content, 0, content.Length);
            stream.Flush();
            return !(headers.TryGetValue("Connection", out string connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The lines of a request or response head (up to the empty line), or null at the end of the stream.</summary>
        static string[] ReadHead(Stream stream)
        {
            var bytes = new List<byte>();
            while (bytes.Count < 65536)
            {
                int b = stream.ReadByte();
                if (b < 0) return null;
                bytes.Add((byte)b);
                int n = bytes.Count;
                if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
                    return Encoding.ASCII.GetString(bytes.ToArray(), 0, n - 4).Split("\r\n");
            }
            return null;
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }

    public sealed class Request
    {
        public string Method;
        public string Target;
        public Dictionary<string, string> Headers;
        public string Body;

        public string Path => Uri.UnescapeDataString(Target.Split('?')[0]);

        /// <summary>The query options, or those of a form body.</summary>
        public Dictionary<string, string> Query => Form(Target.Contains('?') ? Target.Substring(Target.IndexOf('?') + 1) : string.Empty);

        public static Dictionary<string, string> Form(string text)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                values[name] = eq < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return values;
        }
    }

    public sealed class Response
    {
        public int Status;
        public string ContentType;
        public string Body;
        public string Location;

        static readonly System.Text.Json.JsonSerializerOptions Relaxed = new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static Response Json(int status, string body)
        {
            return new Response { Status = status, ContentType = "application/json; charset=utf-8", Body = body };
        }

        /// <summary>A JSON answer written as the services write it (quotes and other characters as they are).</summary>
        public static Response Json(int status, System.Text.Json.Nodes.JsonNode body)
        {
            return Json(status, body.ToJsonString(Relaxed));
        }
    }
}
