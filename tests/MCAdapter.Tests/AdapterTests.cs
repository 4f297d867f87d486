using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace MCAdapter.Tests
{
    public class AdapterTests
    {
        /// <summary>
        /// The only test that starts the server: it binds port 7878 for the rest of the run.
        /// </summary>
        [Fact]
        public void MainServesPongAndChangesToTheAgentEveryIniPeriod()
        {
            var current = TestFiles.Write(TestFiles.Current("<MachineState>1</MachineState><MachinePart>P1</MachinePart>"));
            var ini = TestFiles.Write("[Main]\nUpdatePeriod=100\n");

            // The argument's period of a minute would time the reads below out; the INI's wins.
            Adapter.Main(new[] { current, TestFiles.Write(TestFiles.Devices), "60000", "true", ini });

            using (var agent = Connect())
            {
                agent.Write(Encoding.ASCII.GetBytes("* PING\n"));
                var lines = ReadLines(agent, 3);
                Assert.Contains("* PONG 1000", lines);
                Assert.Contains(lines, l => l.EndsWith("|MachineState|ACTIVE|FunctionalMode|PRODUCTION|MachinePart|P1"));
                Assert.Contains(lines, l => l.EndsWith("|StatusCond|Normal||||"));

                File.WriteAllText(current, TestFiles.Current("<MachineState>1</MachineState><MachinePart>P2</MachinePart>"));
                Assert.EndsWith("|MachinePart|P2", ReadLines(agent, 1)[0]);

                // When the agent closes its side, the adapter closes the connection too.
                agent.Socket.Shutdown(SocketShutdown.Send);
                Assert.Equal(-1, agent.ReadByte());
            }

            // An agent that resets the connection right after its ping leaves the adapter serving.
            using (var client = new TcpClient("127.0.0.1", 7878) { LingerState = new LingerOption(true, 0) })
            {
                client.GetStream().Write(Encoding.ASCII.GetBytes("* PING\n"));
            }
            using (var agent = Connect())
            {
                agent.Write(Encoding.ASCII.GetBytes("* PING\n"));
                Assert.Equal("* PONG 1000", ReadLines(agent, 1)[0]);
            }
        }

        [Fact]
        public void IniTakesTheFirstParsableUpdatePeriodOfTheMainSection()
        {
            var ini = TestFiles.Write("UpdatePeriod=1\n[Other]\nUpdatePeriod=2\n[Main]\n;UpdatePeriod=3\n" +
                                      "UpdatePeriod=fast\nUpdatePeriod= 250 ;ms\nUpdatePeriod=4\n[Next]\n");
            Assert.True(ConfigurationIniReader.ReadConfigurationIni(ini, out int period));
            Assert.Equal(250, period);

            Assert.False(ConfigurationIniReader.ReadConfigurationIni(TestFiles.Write("[Main]\n[Other]\nUpdatePeriod=5\n"), out _));
            Assert.False(ConfigurationIniReader.ReadConfigurationIni(Path.Combine(Path.GetTempPath(), "missing.ini"), out _));
        }

        private static NetworkStream Connect()
        {
            // The server starts listening on its own thread, so the first tries may be refused.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    var stream = new TcpClient("127.0.0.1", 7878).GetStream();
                    stream.ReadTimeout = 5000;
                    return stream;
                }
                catch (SocketException) when (tries < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Reads the next count non-empty lines byte by byte, so that nothing is buffered away.
        /// </summary>
        private static List<string> ReadLines(NetworkStream stream, int count)
        {
            var lines = new List<string>();
            var line = new StringBuilder();
            while (lines.Count < count)
            {
                var b = stream.ReadByte();
                Assert.NotEqual(-1, b);
                if (b != '\n')
                {
                    line.Append((char)b);
                }
                else if (line.Length > 0)
                {
                    lines.Add(line.ToString());
                    line.Clear();
                }
            }
            return lines;
        }
    }
}
