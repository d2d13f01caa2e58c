/*
 * Each test starts the program in its own temporary folder through RunningProgram, then checks as
 * a TCP client its welcome and answers, and afterwards the configuration file and logs it leaves
 * behind.
 */
using System.IO;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evrivik_xpression_interface.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWithoutConfiguration_WritesPort10001AndAnswersClients()
        {
            using (var program = new RunningProgram())
            {
                Assert.Equal("Welcome client 1\n", program.Welcome);
                Assert.Equal("ok", program.Send("hello"));
                Assert.Equal("[port] 10001", File.ReadAllText(Path.Combine(program.Folder, "Configuration.cfg")).Trim());
                program.WaitFor(() => program.Log("Status").Contains("APPLICATION STARTED"));
                Assert.Empty(program.ShutdownSending());
            }
        }

        [Fact]
        public void ClientThatResetsOnConnecting_DoesNotStopTheServerAcceptingOthers()
        {
            using (var program = new RunningProgram())
            {
                program.WaitFor(() =>
                {
                    try
                    {
                        // A zero linger time makes closing send a reset instead of a normal close;
                        // the loop retries until the server listens.
                        using (var reset = new TcpClient("127.0.0.1", 10001)) { reset.LingerState = new LingerOption(true, 0); }
                        return true;
                    }
                    catch (SocketException) { return false; }
                });
                // Only the prefix is checked, since the reset connection may already have taken a
                // client number.
                Assert.StartsWith("Welcome client ", program.Welcome);
                Assert.Equal("ok", program.Send("hello"));
            }
        }

        [Fact]
        public void Configuration_SetsThePortAndReportsAnUnreadableLineWithItsNumber()
        {
            using (var program = new RunningProgram("[port] 40000\n[port] abc\n", port: 40000))
            {
                Assert.Equal("Welcome client 1\n", program.Welcome);
                // The second configuration line holds a port that is not a number, while the first
                // still takes effect.
                program.WaitFor(() => program.Log("Error").Contains("Error online 2 of"));
            }
        }
    }
}
