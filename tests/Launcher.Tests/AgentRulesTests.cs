/*
 * Checks the launcher's contracts at their edges. The agent control client must reject a secret
 * file of the wrong length or protected with other entropy, and answers that lack a field, name
 * another port or carry a token outside the URL-safe alphabet. The startup process must take only
 * an exact start-failure line as its marker. The launcher pipe must answer ERROR when its handler
 * throws and still serve the next command. Each test starts from an emptied data folder, and
 * Answered plays the agent's side of the control pipe for one request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace MarketRevisor.Launcher
{
    // The rules that the jobs rest on: what the launcher takes from the agent and from its own pipe.
    public class AgentRulesTests
    {
        /// <summary>
        /// 43 characters of the base64url alphabet: the length of 32 bytes in unpadded base64url.
        /// </summary>
        private const string Token = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNO-_";

        public AgentRulesTests() { LauncherRun.Reset(); }

        [Fact]
        public void ControlClientRefusesBadSecretsAndAnswers()
        {
            var agent = new AgentControlClient(new LauncherLogger(LauncherPaths.LauncherLogPath));
            // A 16-byte secret under the right entropy, then a 32-byte one under other entropy,
            // must each make GetStatus give null, and the log must then hold the read-failure
            // message.
            WriteSecret(new byte[16], "MarketRevisor/AGENT_CONTROL/v1");
            Assert.Null(agent.GetStatus());
            WriteSecret(new byte[32], "another entropy");
            Assert.Null(agent.GetStatus());
            Assert.Contains("Не удалось прочитать защищённый канал управления Agent.", LauncherRun.Log);

            WriteSecret(new byte[32], "MarketRevisor/AGENT_CONTROL/v1");
            // A status with all four fields parses (Pid 5); the same answer without databaseState
            // must be refused.
            Assert.Equal(5, Answered(agent, "{\"ok\":true,\"status\":{\"pid\":5,\"port\":80,\"startedAt\":\"now\",\"databaseState\":\"NONE\"}}", a => a.GetStatus()).Pid);
            Assert.Null(Answered(agent, "{\"ok\":true,\"status\":{\"pid\":5,\"port\":80,\"startedAt\":\"now\"}}", a => a.GetStatus()));
            Assert.Null(Answered(agent, Bootstrap("false", 80, Token), a => a.GetBrowserUrl(80)));
            Assert.Null(Answered(agent, Bootstrap("true", 81, Token), a => a.GetBrowserUrl(80)));
            Assert.Null(Answered(agent, Bootstrap("true", 80, Token.Replace('-', '+')), a => a.GetBrowserUrl(80)));
            Assert.Equal("http://127.0.0.1:80/#bootstrap=" + Token,
                Answered(agent, Bootstrap("true", 80, Token), a => a.GetBrowserUrl(80)));
        }

        private static string Bootstrap(string ok, int port, string token)
        {
            return "{\"ok\":" + ok + ",\"bootstrap\":{\"port\":" + port + ",\"token\":\"" + token + "\"}}";
        }

        private static void WriteSecret(byte[] secret, string entropy)
        {
            Directory.CreateDirectory(LauncherRun.DataRoot);
            File.WriteAllBytes(LauncherPaths.AgentControlSecretPath,
                ProtectedData.Protect(secret, Encoding.UTF8.GetBytes(entropy), DataProtectionScope.CurrentUser));
        }

        // Serves the agent's control pipe for one request with a fixed answer line.
        private static T Answered<T>(AgentControlClient agent, string answer, Func<AgentControlClient, T> call)
        {
            using (var pipe = new NamedPipeServerStream(LauncherPaths.AgentControlPipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                // The server side runs as a continuation, so the client call below can connect. It
                // reads the request line and writes the fixed answer.
                var served = pipe.WaitForConnectionAsync().ContinueWith(delegate
                {
                    new StreamReader(pipe).ReadLine();
                    var bytes = Encoding.UTF8.GetBytes(answer + "\n");
                    pipe.Write(bytes, 0, bytes.Length);
                });
                var result = call(agent);
                // The wait is bounded, so a call that never connected holds the test at most 5 s
                // before the pipe is disposed.
                served.Wait(5000);
                return result;
            }
        }

        [Fact]
        public void OnlyExactStartFailureLineIsTakenAsMarker()
        {
            var marker = "IXTELIO_AGENT_START_FAILED stage=DATABASE code=ENOENT";
            string logged = null;
            var lines = new[] { marker, marker + " extra", "x" + marker,
                "IXTELIO_AGENT_START_FAILED stage=NETWORK code=ENOENT", "IXTELIO_AGENT_START_FAILED stage=DATABASE code=EPERM" };
            // sh writes five lines to stderr and exits with 3. Only the first equals the marker;
            // the others add text after or before it, or change the stage or the code.
            var info = new ProcessStartInfo("sh", "-c \"printf '" + String.Join("\\n", lines) + "\\n' >&2; exit 3\"") { UseShellExecute = false };
            using (var startup = new AgentStartupProcess(info, line => logged = line))
                Assert.Throws<InvalidOperationException>(() => startup.WaitForReady<object>(() => null, () => false, 10000, 50));
            // The logged message must carry exit code 3 and only the exact marker line.
            Assert.Equal("Agent завершился до READY. ExitCode=3. " + marker, logged);
        }

        [Fact]
        public void LauncherPipeAnswersErrorWhenHandlerThrowsAndGoesOn()
        {
            int calls = 0;
            using (var ipc = new LauncherIpc(command =>
            {
                // The first command throws and later ones succeed. Interlocked is used because
                // each connection is served on a pool thread.
                if (Interlocked.Increment(ref calls) == 1) throw new InvalidOperationException("сбой");
                return command + " done";
            }, new LauncherLogger(LauncherPaths.LauncherLogPath)))
            {
                ipc.Start();
                Assert.Equal("ERROR", LauncherIpc.Send("OPEN"));
                Assert.Equal("OPEN done", LauncherIpc.Send("OPEN"));
                Assert.Contains("сбой", LauncherRun.Log);
            }
        }
    }
}
