/*
 * Checks the help page and the command line parser. Running with no arguments or with -help prints
 * the page with exit code 0, and a bad argument prints the error line and the page with exit code
 * 255. ParameterParser.Parse is called directly to pin down which spellings it accepts.
 */
using Xunit;

namespace Rensator.ORF.AgentInstaller.Tests
{
    /// <summary>
    /// The help job and the command line rules.
    /// </summary>
    public class HelpTests
    {
        [Theory]
        [InlineData("")]
        [InlineData("-help")]
        public void HelpPrintsTheHelpPage(string argument)
        {
            int exitCode;
            // The empty InlineData string means running with no arguments at all, not with one
            // empty argument.
            string output = ProgramRunner.Run(out exitCode, argument.Length == 0 ? new string[0] : new string[] { argument });

            Assert.Equal(0, exitCode);
            Assert.StartsWith("Exchange Server 2007/2010 SMTP Receive Agent Installer", output);
            Assert.Contains("Usage:  orfinst [commands] [options]", output);
            Assert.Contains("-gr, -getreplaydirectory", output);
            Assert.Contains("-o, -outputORF", output);
            Assert.DoesNotContain("ERROR", output);
        }

        /// <summary>
        /// -o is an option, not a command, so on its own it is as invalid as an unknown switch.
        /// </summary>
        [Theory]
        [InlineData("-x")]
        [InlineData("-o")]
        public void BadArgumentPrintsTheErrorAndTheHelpPage(string argument)
        {
            int exitCode;
            string output = ProgramRunner.Run(out exitCode, argument);

            Assert.Equal(255, exitCode);
            Assert.StartsWith("ERROR: Missing or invalid parameters.", output);
            Assert.Contains("Usage:  orfinst [commands] [options]", output);
        }

        [Fact]
        public void ParserRules()
        {
            // One Parameters object serves every Parse call. The --U case expects OutputForORF to
            // be false again, so each Parse resets what an earlier call set.
            Parameters parameters = new Parameters();
            string errorMessage;

            Assert.True(ParameterParser.Parse(new string[] { "-o", "-status" }, parameters, out errorMessage));
            Assert.Equal(ToolActions.Status, parameters.Actions);
            Assert.True(parameters.OutputForORF);

            // The -, / and -- prefixes are all accepted, and names match without regard to case.
            Assert.True(ParameterParser.Parse(new string[] { "/Install", "--OutputORF" }, parameters, out errorMessage));
            Assert.Equal(ToolActions.Install, parameters.Actions);
            Assert.True(parameters.OutputForORF);

            Assert.True(ParameterParser.Parse(new string[] { "--U" }, parameters, out errorMessage));
            Assert.Equal(ToolActions.Uninstall, parameters.Actions);
            Assert.False(parameters.OutputForORF);

            Assert.True(ParameterParser.Parse(new string[] { "-GR" }, parameters, out errorMessage));
            Assert.Equal(ToolActions.GetReplayDirectoryPath, parameters.Actions);

            Assert.True(ParameterParser.Parse(new string[] { "/h" }, parameters, out errorMessage));
            Assert.Equal(ToolActions.Help, parameters.Actions);

            // Names must match whole, so -statusx is not read as -status, and a name with no
            // prefix is rejected.
            Assert.False(ParameterParser.Parse(new string[] { "-statusx" }, parameters, out errorMessage));
            Assert.Equal("Missing or invalid parameters.", errorMessage);
            Assert.False(ParameterParser.Parse(new string[] { "status" }, parameters, out errorMessage));
        }
    }
}
