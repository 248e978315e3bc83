/*
 * Runs the program end to end against the Exchange snap-in. Each test gets a fresh temporary root
 * holding two folders: an Exchange folder, whose path goes into ExchangeInstallPath so the snap-in
 * registers and keeps its agents file there, and an agent folder, which becomes the working
 * directory. Output is checked both in readable form and in the -o form, which is Base64 of UTF-8
 * text. Dispose puts back the working folder and the environment, then deletes the root.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Rensator.ORF.AgentInstaller.Tests
{
    /// <summary>
    /// The install, uninstall, status and Replay Directory jobs, against the Exchange snap-in
    /// stand-in, each test with its own ExchangeInstallPath and working folder.
    /// </summary>
    public class AgentTests : IDisposable
    {
        private readonly string originalDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "orfinst-" + Guid.NewGuid().ToString("N"));
        private readonly string exchangeInstallPath;
        private readonly string agentFolder;

        public AgentTests()
        {
            this.exchangeInstallPath = Directory.CreateDirectory(Path.Combine(this.root, "exchange")).FullName;
            // The quoting of the agent path must carry an apostrophe and a $ to PowerShell intact.
            this.agentFolder = Directory.CreateDirectory(Path.Combine(this.root, "O'Brien $agents")).FullName;
            // The snap-in reads this variable on each call, so while it is set the snap-in loads
            // and its agents file lives under this folder.
            Environment.SetEnvironmentVariable("ExchangeInstallPath", this.exchangeInstallPath);
            // The program looks for orftagent.dll in the working folder, and the status checks
            // expect paths built from this folder.
            Directory.SetCurrentDirectory(this.agentFolder);
        }

        public void Dispose()
        {
            // This comes first because the working folder lies inside root, and Windows will not
            // delete a folder that is a process's current directory.
            Directory.SetCurrentDirectory(this.originalDirectory);
            Environment.SetEnvironmentVariable("ExchangeInstallPath", null);
            Directory.Delete(this.root, true);
        }

        private static string Decode(string output)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(output.Trim()));
        }

        private void RunInstall()
        {
            // An empty file is enough, since Install-TransportAgent only checks that the file
            // exists, after turning backslashes into the platform separator.
            File.WriteAllBytes(Path.Combine(this.agentFolder, "orftagent.dll"), new byte[0]);
            int exitCode;
            string output = ProgramRunner.Run(out exitCode, "-install");
            Assert.Equal(0, exitCode);
            Assert.StartsWith("The ORF Transport Agent for Exchange 2007/2010 was installed and enabled", output);
        }

        [Fact]
        public void InstallInstallsAndEnablesBothAgents()
        {
            this.RunInstall();

            int exitCode;
            string status = ProgramRunner.Run(out exitCode, "-status");
            Assert.Equal(0, exitCode);
            Assert.DoesNotContain("NOT installed", status);
            Assert.Contains("Identity   : Rensator ORF SMTP Receive Agent", status);
            Assert.Contains("Identity   : Rensator ORF Routing Agent", status);
            Assert.DoesNotContain("Enabled    : No", status);
            Assert.Contains("Factory    : Rensator.ORF.TransportAgents.VSSmtpReceiveAgentFactory", status);
            Assert.Contains("Factory    : Rensator.ORF.TransportAgents.VSRoutingAgentFactory", status);
            // The expected path joins folder and file name with a backslash, not with
            // Path.Combine.
            Assert.Contains(string.Format("Path       : {0}\\orftagent.dll", this.agentFolder), status);

            // Installing again leaves the agents as they are, and in ORF mode success prints nothing.
            string again = ProgramRunner.Run(out exitCode, "-o", "-install");
            Assert.Equal(0, exitCode);
            Assert.Equal(string.Empty, again);
        }

        [Fact]
        public void InstallWithoutAgentAssemblyFailsAtTheFirstAgent()
        {
            int exitCode;
            string output = ProgramRunner.Run(out exitCode, "-install");
            // 255 is the failure exit code. No orftagent.dll was created, so
            // Install-TransportAgent writes an AssemblyNotFound error for the first agent.
            Assert.Equal(255, exitCode);
            Assert.StartsWith("ERROR: Could not install or enable the \"Rensator ORF SMTP Receive Agent\" transport agent due to a PowerShell command error.", output);

            string status = ProgramRunner.Run(out exitCode, "-status");
            // The second agent is still absent, which shows the run stops at the first failure.
            Assert.Contains("The ORF Routing Agent for Exchange 2007/2010 is NOT installed.", status);
        }

        [Fact]
        public void StatusForORFWritesTwelveLines()
        {
            int exitCode;
            string before = Decode(ProgramRunner.Run(out exitCode, "-status", "-o"));
            Assert.Equal(0, exitCode);
            // Each agent takes six CRLF-ended lines: identity, installed state, enabled state,
            // priority, factory and path. An absent agent has priority 0 and two empty lines.
            Assert.Equal(
                "Rensator ORF SMTP Receive Agent\r\nNotInstalled\r\nNotEnabled\r\n0\r\n\r\n\r\n" +
                "Rensator ORF Routing Agent\r\nNotInstalled\r\nNotEnabled\r\n0\r\n\r\n\r\n",
                before);

            this.RunInstall();
            string path = this.agentFolder + "\\orftagent.dll";
            string after = Decode(ProgramRunner.Run(out exitCode, "-o", "-s"));
            // The priorities 1 and 2 come from Install-TransportAgent, which gives the first agent
            // 1 and each later one the last agent's priority plus 1.
            Assert.Equal(
                "Rensator ORF SMTP Receive Agent\r\nInstalled\r\nEnabled\r\n1\r\nRensator.ORF.TransportAgents.VSSmtpReceiveAgentFactory\r\n" + path + "\r\n" +
                "Rensator ORF Routing Agent\r\nInstalled\r\nEnabled\r\n2\r\nRensator.ORF.TransportAgents.VSRoutingAgentFactory\r\n" + path + "\r\n",
                after);
        }

        [Fact]
        public void UninstallRemovesBothAgents()
        {
            this.RunInstall();

            int exitCode;
            string output = ProgramRunner.Run(out exitCode, "-uninstall");
            Assert.Equal(0, exitCode);
            Assert.StartsWith("The ORF Transport Agent for Exchange 2007/2010 was uninstalled successfully.", output);

            string status = ProgramRunner.Run(out exitCode, "-status");
            Assert.Contains("The ORF SMTP Receive Agent for Exchange 2007/2010 is NOT installed.", status);
            Assert.Contains("The ORF Routing Agent for Exchange 2007/2010 is NOT installed.", status);

            // Uninstalling agents that are absent succeeds too.
            string again = ProgramRunner.Run(out exitCode, "-uninstall", "-o");
            Assert.Equal(0, exitCode);
            Assert.Equal(string.Empty, again);
        }

        [Fact]
        public void GetReplayDirectoryPrintsThePath()
        {
            string expected = Path.Combine(this.exchangeInstallPath, "TransportRoles", "Replay");

            int exitCode;
            string output = ProgramRunner.Run(out exitCode, "-getreplaydirectory");
            Assert.Equal(0, exitCode);
            // Get-TransportServer returns ExchangeInstallPath joined with TransportRoles and
            // Replay.
            Assert.Equal("Replay Directory path: " + expected, output.TrimEnd());

            output = ProgramRunner.Run(out exitCode, "-o", "-gr");
            Assert.Equal(0, exitCode);
            Assert.Equal(expected, Decode(output));
        }

        [Fact]
        public void WithoutExchangeTheSnapInDoesNotLoad()
        {
            // With this cleared, GetCmdletTypes returns null and AddPSSnapIn throws
            // PSArgumentException, which the program reports with exit code 255.
            Environment.SetEnvironmentVariable("ExchangeInstallPath", null);

            int exitCode;
            string output = ProgramRunner.Run(out exitCode, "-status");
            Assert.Equal(255, exitCode);
            Assert.Contains("Unable to load Exchange PowerShell management snap-ins", output);
        }
    }
}
