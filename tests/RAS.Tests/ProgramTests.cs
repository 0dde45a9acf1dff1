/*
 * Runs the RAS program's entry point in-process with an argument array, captures what it prints to
 * the console and parses that as JSON with "success" and "message" fields. Each test points
 * ProgramData at its own temporary directory, so the DotRas stub's phone book and connections file
 * land there. The tests then read the phone book text, or call the stub's GetActiveConnections, to
 * check what the program did. The constructor must set ProgramData before any Run, and Dispose
 * removes the whole directory tree.
 */
using DotRas;
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace RAS.Tests
{
    // One class: these tests share ProgramData and the console, so none runs in parallel.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets an empty directory and
        /// starts with no phone book and no connections.
        /// </summary>
        private readonly string programData = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests()
        {
            // The stub reads this variable on every path lookup and falls back to
            // CommonApplicationData only when it is empty, so setting it redirects all stub files.
            Environment.SetEnvironmentVariable("ProgramData", programData);
        }

        public void Dispose()
        {
            Directory.Delete(programData, true);
        }

        [Fact]
        public void InstallWritesEachProtocolAndReplacesAnEntry()
        {
            Assert.True(Run("install", "Office", "pptp", "127.0.0.1").GetProperty("success").GetBoolean());
            Run("install", "Branch", "L2TP", "127.0.0.2");
            Run("install", "Office", "PPTP", "127.0.0.3");

            string book = File.ReadAllText(Path.Combine(programData, "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk"));
            // The split gives exactly two pieces only if the "[Office]" header occurs once, which
            // shows that the third install replaced the entry instead of adding a second one.
            string[] office = book.Split("[Office]");
            Assert.Equal(2, office.Length);
            // This keeps the text from the header up to the next "[", which is the start of the
            // next section.
            string pptp = office[1].Split('[')[0];
            string l2tp = book.Split("[Branch]")[1].Split('[')[0];
            Assert.Contains("PhoneNumber=127.0.0.3\n", pptp);
            Assert.Contains("VpnStrategy=PptpOnly\n", pptp);
            Assert.Contains("EncryptionType=Require\n", pptp);
            // The two options are expected on adjacent lines, which relies on the order in which
            // the stub writes the option fields.
            Assert.Contains("RequireEncryptedPassword=1\nRequirePap=0\n", pptp);
            Assert.Contains("PhoneNumber=127.0.0.2\n", l2tp);
            Assert.Contains("VpnStrategy=L2tpOnly\n", l2tp);
            Assert.Contains("UsePreSharedKey=1\n", l2tp);
            Assert.Contains("PreSharedKey=<PRE_SHARED_KEY>\n", l2tp);
        }

        [Fact]
        public void ConnectDialsTheEntryOnceAndRefusesAnUnknownOne()
        {
            Run("install", "Office", "PPTP", "127.0.0.1");
            Run("connect", "Office", "alice", "secret");
            // The stub appends a record on every Dial, so the single active connection checked
            // below shows that the second connect reported success without dialing again.
            JsonElement again = Run("connect", "Office", "alice", "secret");

            Assert.Equal("Successfully connected to 'Office'.", again.GetProperty("message").GetString());
            Assert.Single(RasConnection.GetActiveConnections(), c => c.EntryName == "Office");
            Assert.False(Run("connect", "Home", "alice", "secret").GetProperty("success").GetBoolean());
        }

        [Fact]
        public void DisconnectHangsUpTheActiveConnection()
        {
            Run("install", "Office", "PPTP", "127.0.0.1");
            Run("connect", "Office", "alice", "secret");

            Assert.Equal("Disconnected successfully.", Run("disconnect", "Office").GetProperty("message").GetString());
            Assert.Empty(RasConnection.GetActiveConnections());
            // After the hang-up the connections file is empty, so a second disconnect has nothing
            // to find.
            JsonElement again = Run("disconnect", "Office");
            Assert.Equal("No active connection found for 'Office'.", again.GetProperty("message").GetString());
        }

        [Theory]
        [InlineData("", "No execution mode provided (install, connect, disconnect).")]
        [InlineData("Sta\"rt\\", "Unknown mode: sta\"rt\\")]
        [InlineData("disconnect", "Usage: disconnect <AdapterName>")]
        [InlineData("install Office SSTP 127.0.0.1", "Protocol must be either 'PPTP' or 'L2TP'.")]
        public void BadArgumentsAnswerFailure(string line, string message)
        {
            // Splitting "" with RemoveEmptyEntries gives an empty array, which is the case with no
            // mode.
            JsonElement response = Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));

            Assert.False(response.GetProperty("success").GetBoolean());
            Assert.Equal(message, response.GetProperty("message").GetString());
        }

        private static JsonElement Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Console.SetOut replaces the writer for the whole process, which is why these tests
            // share one class and do not run in parallel.
            Console.SetOut(output);
            try
            {
                // An exception thrown by the program arrives wrapped in a
                // TargetInvocationException; the finally block still restores the console.
                Assembly.Load("RAS").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            // The whole captured output is parsed as one document, so the program must print
            // exactly one JSON value and nothing else.
            return JsonDocument.Parse(output.ToString()).RootElement;
        }
    }
}
