/*
 * Runs the program through Cmd.Run, either with command-line arguments or with text fed to
 * standard input, and checks what it prints.
 */
using Xunit;

namespace HOPE_cmd.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void SwitchesAreReadWithAndWithoutValue()
        {
            // The first call has no -x and prints the defaults. In the second, "-x 5" makes every
            // switch read return 5, the integer read included.
            Assert.Contains("has:False  s1:10 s1:20 i1:30", Cmd.Run("", "x1"));
            Assert.Contains("has:True  s1:5 s1:5 i1:5", Cmd.Run("", "x1", "-x", "5"));
        }

        [Fact]
        public void MissingArgumentPrintsUsageAndDoesNotRun()
        {
            // "-inc" is the only word after backup and it starts with "-". That leaves 0
            // positional words against the one required provider, so only the usage line is
            // printed.
            string output = Cmd.Run("", "backup", "-inc");
            Assert.Contains("Usage: backup <provider> [-inc]", output);
            Assert.DoesNotContain("Exception", output);
        }

        [Fact]
        public void PromptShowsHelpAndRunsCommandsUntilQuit()
        {
            // The quoted "7 8" stays one word, so the integer read fails and falls back to 30. The
            // x1 after quit is never run, which the has:False check confirms.
            string output = Cmd.Run("?\nx1 -x \"7 8\"\nfoo\nquit\nx1\n");
            Assert.DoesNotContain("x1 [-x <count>]", output);
            Assert.Equal(2, output.Split("impPlan <provider> <care-plan>").Length - 1);
            Assert.Contains("HOPE>has:True  s1:7 8 s1:7 8 i1:30", output);
            Assert.Contains("HOPE>Unknown command: foo", output);
            Assert.DoesNotContain("has:False", output);
        }
    }
}
