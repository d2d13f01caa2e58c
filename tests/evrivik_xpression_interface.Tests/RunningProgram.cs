using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace evrivik_xpression_interface.Tests
{
    /// <summary>
    /// Runs the built program under Mono in a folder of its own, as a user starts it, and talks to it
    /// over TCP as a client program does. DISPLAY must name an X display (xvfb-run).
    /// </summary>
    public class RunningProgram : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "evrivik-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;
        private readonly int port;
        private TcpClient client;
        private string welcome;

        public RunningProgram(string configuration = null, string engine = null, int port = 10001)
        {
            this.port = port;
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            if (configuration != null)
            {
                File.WriteAllText(Path.Combine(Folder, "Configuration.cfg"), configuration);
            }
            // Standard output goes to a file: all that the program printed before it answered is there.
            var start = new ProcessStartInfo("/bin/sh", "-c \"exec mono evrivik_xpression_interface.exe > output.txt\"")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (engine != null)
            {
                start.EnvironmentVariables["XPRESSION_ENGINE"] = engine;
            }
            process = Process.Start(start);
        }

        /// <summary>What the client got on connecting to the port.</summary>
        public string Welcome
        {
            get
            {
                if (client == null)
                {
                    WaitFor(() =>
                    {
                        try { client = new TcpClient("127.0.0.1", port); return true; }
                        catch (SocketException) { return false; }
                    });
                    client.ReceiveTimeout = 10000;
                    welcome = Read();
                }
                return welcome;
            }
        }

        /// <summary>Sends one line and returns the program's answer.</summary>
        public string Send(string line)
        {
            Assert.NotNull(Welcome);
            byte[] data = Encoding.UTF8.GetBytes(line + "\n");
            client.GetStream().Write(data, 0, data.Length);
            return Read();
        }

        /// <summary>Shuts the client's sending side; returns all that the program sends until it closes the connection.</summary>
        public string ShutdownSending()
        {
            client.Client.Shutdown(SocketShutdown.Send);
            var rest = new MemoryStream();
            client.GetStream().CopyTo(rest);
            return Encoding.ASCII.GetString(rest.ToArray());
        }

        /// <summary>What the program (the engine stand-in) printed so far.</summary>
        public string Output
        {
            get
            {
                string output = Path.Combine(Folder, "output.txt");
                return File.Exists(output) ? File.ReadAllText(output) : string.Empty;
            }
        }

        /// <summary>The text of LOGS/&lt;type&gt;_&lt;date&gt;.log, empty while there is none.</summary>
        public string Log(string type)
        {
            string logs = Path.Combine(Folder, "LOGS");
            return Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs, type + "_*.log").Select(File.ReadAllText)) : string.Empty;
        }

        public void WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(100);
            }
        }

        private string Read()
        {
            var buffer = new byte[1024];
            int count = client.GetStream().Read(buffer, 0, buffer.Length);
            return Encoding.ASCII.GetString(buffer, 0, count);
        }

        public void Dispose()
        {
            client?.Close(); // closed before the program, so that its port is free for the next start
            Thread.Sleep(300);
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
