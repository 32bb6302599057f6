/*
 * Tests the command tool through Cmd.Run, checking its text output and the provider and backup
 * state it leaves on the shared Cmd.Server. Most calls pass an empty first argument followed by
 * command words; one call passes a newline-separated script instead.
 */
using Xunit;

namespace HOPE_cmd.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void PingReplies()
        {
            // The response time may be any run of digits, so only its format is checked.
            Assert.Matches(@"Reply:pong Response time \(ms\) : \d+", Cmd.Run("", "ping"));
        }

        [Fact]
        public void ProvidersAreListed()
        {
            Assert.Contains("p1 (North Clinic)\np2 (South Hospital)", Cmd.Run("", "pro"));
        }

        [Fact]
        public void StartStopAndRecycleChangeTheProviderState()
        {
            // The state is read straight after each command, so the three steps must run in this
            // order.
            Cmd.Run("", "start", "p1");
            Assert.Equal("running", Cmd.Server.ProviderStates["p1"]);
            Cmd.Run("", "stop", "p1");
            Assert.Equal("stopped", Cmd.Server.ProviderStates["p1"]);
            Cmd.Run("", "recycle", "p1");
            Assert.Equal("running", Cmd.Server.ProviderStates["p1"]);
        }

        [Fact]
        public void BackupIsFullOrIncremental()
        {
            Cmd.Run("", "backup", "p2");
            Assert.Equal("full backup", Cmd.Server.Backups["p2"]);
            Cmd.Run("", "backup", "p2", "-inc");
            Assert.Equal("incremental backup", Cmd.Server.Backups["p2"]);
        }

        [Fact]
        public void TokenIsCreatedForRegisteredPractitionerOnly()
        {
            // The token must be exactly 32 uppercase hex characters.
            Assert.Matches(@"Token created successfully\s+[0-9A-F]{32}", Cmd.Run("", "token", "p1", "doc1"));
            Assert.Contains(".. failed", Cmd.Run("", "token", "p1", "nobody"));
        }

        [Fact]
        public void RefusedLoginGivesNotLoggedIn()
        {
            Assert.Contains("Not logged in", Cmd.Run("", "start", "unknown-provider"));
            // The INI is rewritten with a bad token, and the finally block restores "test-token"
            // so later tests can still log in.
            Cmd.WriteIni("wrong-token");
            try
            {
                string output = Cmd.Run("start p1\nping\nquit\n");
                Assert.Contains("\nERROR: Not logged in", output);
                // The ping reply still appears after the refused start, so the script goes on
                // after the login error.
                Assert.Contains("\nReply:pong", output);
            }
            finally
            {
                Cmd.WriteIni("test-token");
            }
        }
    }
}
