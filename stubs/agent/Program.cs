// Stand-in for the bundled Node.js running the IXTELIO Agent, another program of this product that
// isn't here. Laid beside Launcher.exe as node.exe (Mono runs it through mono), it does the agent's
// side of the launcher's wire formats: the instance pipe, the control pipe (STATUS, BROWSER_BOOTSTRAP,
// STOP) with its protected secret, the runtime state file, a one-line local page, and the
// IXTELIO_AGENT_START_FAILED line for a start that fails.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MarketRevisor.Launcher
{
    internal static class AgentStandIn
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MarketRevisor/AGENT_CONTROL/v1");
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly ManualResetEvent Stopped = new ManualResetEvent(false);
        private static readonly int Pid = Process.GetCurrentProcess().Id;
        private static readonly string StartedAt = DateTime.UtcNow.ToString("o");
        private static string _secret;
        private static int _port;

        private static int Main()
        {
            try
            {
                using (var other = new NamedPipeClientStream(".", LauncherPaths.AgentInstancePipeName))
                {
                    other.Connect(250);
                    return Fail("SINGLE_INSTANCE", "EADDRINUSE");
                }
            }
            catch (Exception) { }
            int.TryParse(Environment.GetEnvironmentVariable("IXTELIO_AGENT_PORT"), out _port);
            var web = new TcpListener(IPAddress.Loopback, _port);
            try { web.Start(); }
            catch (SocketException) { return Fail("APPLICATION", "EADDRINUSE"); }
            _port = ((IPEndPoint)web.LocalEndpoint).Port;

            var secret = RandomBytes();
            _secret = Base64Url(secret);
            Directory.CreateDirectory(Path.GetDirectoryName(LauncherPaths.AgentControlSecretPath));
            File.WriteAllBytes(LauncherPaths.AgentControlSecretPath,
                ProtectedData.Protect(secret, Entropy, DataProtectionScope.CurrentUser));
            File.WriteAllText(LauncherPaths.AgentRuntimeStatePath, Json.Serialize(new Dictionary<string, object> {
                { "pid", Pid }, { "port", _port }, { "startedAt", StartedAt } }));

            Serve(LauncherPaths.AgentInstancePipeName, delegate { });
            Serve(LauncherPaths.AgentControlPipeName, Control);
            new Thread(delegate()
            {
                while (true)
                {
                    var client = web.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate { Page(client); });
                }
            }) { IsBackground = true }.Start();
            Stopped.WaitOne();
            return 0;
        }

        private static int Fail(string stage, string code)
        {
            Console.Error.WriteLine("IXTELIO_AGENT_START_FAILED stage=" + stage + " code=" + code);
            return 1;
        }

        private static void Serve(string pipeName, Action<Stream> handle)
        {
            new Thread(delegate()
            {
                while (true)
                {
                    var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances);
                    pipe.WaitForConnection();
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        using (pipe) try { handle(pipe); } catch (Exception) { }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        // One JSON request line in, one JSON answer line out.
        private static void Control(Stream pipe)
        {
            var request = Json.Deserialize<Dictionary<string, object>>(new StreamReader(pipe).ReadLine());
            object version, secret, command;
            request.TryGetValue("version", out version);
            request.TryGetValue("secret", out secret);
            request.TryGetValue("command", out command);
            var answer = new Dictionary<string, object> { { "ok", true } };
            bool stop = false;
            if (!Equals(version, 1) || !Equals(secret, _secret)) answer["ok"] = false;
            else if (Equals(command, "STATUS"))
                answer["status"] = new Dictionary<string, object> {
                    { "pid", Pid }, { "port", _port }, { "startedAt", StartedAt }, { "databaseState", "NONE" } };
            else if (Equals(command, "BROWSER_BOOTSTRAP"))
                answer["bootstrap"] = new Dictionary<string, object> { { "port", _port }, { "token", Base64Url(RandomBytes()) } };
            else if (Equals(command, "STOP")) stop = true;
            else answer["ok"] = false;
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(answer) + "\n");
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            if (!stop) return;
            File.Delete(LauncherPaths.AgentRuntimeStatePath);
            File.Delete(LauncherPaths.AgentControlSecretPath);
            Stopped.Set();
        }

        private static void Page(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream);
                    while (!String.IsNullOrEmpty(reader.ReadLine())) { }
                    var body = Encoding.UTF8.GetBytes("IXTELIO Agent stand-in (stubs/agent), port " + _port + "\n");
                    var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\n"
                        + "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
            }
            catch (Exception) { }
        }

        private static byte[] RandomBytes()
        {
            var value = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(value);
            return value;
        }

        private static string Base64Url(byte[] value)
        {
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
