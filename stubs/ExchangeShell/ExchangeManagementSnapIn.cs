// Stand-in for Exchange 2010's management snap-in (Microsoft.Exchange.Management.PowerShell.E2010),
// which only an Exchange server has. It is registered only where the environment variable
// ExchangeInstallPath is set, as Exchange sets it on its servers; here that folder holds the
// stand-in's state. Its cmdlets keep the transport agents in TransportRoles/Shared/agents.config
// under that folder, so that a later run sees what an earlier run did.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management.Automation;

namespace ExchangeShell
{
    /// <summary>
    /// The snap-in: its name and its cmdlets.
    /// </summary>
    internal static class ExchangeManagementSnapIn
    {
        public const string Name = "Microsoft.Exchange.Management.PowerShell.E2010";

        /// <summary>
        /// Returns the cmdlet classes of the snap-in registered under the given name, or null when
        /// no such snap-in is registered.
        /// </summary>
        public static Type[] GetCmdletTypes(string name)
        {
            if (!string.Equals(name, Name, StringComparison.OrdinalIgnoreCase) || TransportAgentStore.InstallPath == null)
            {
                return null;
            }

            return new Type[]
            {
                typeof(InstallTransportAgentCommand),
                typeof(EnableTransportAgentCommand),
                typeof(UninstallTransportAgentCommand),
                typeof(GetTransportAgentCommand),
                typeof(GetTransportServerCommand)
            };
        }
    }

    //--------------------------------------------------------------------------------

    /// <summary>
    /// A transport agent as Get-TransportAgent writes it.
    /// </summary>
    public sealed class TransportAgent
    {
        public string Identity { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }
        public string TransportAgentFactory { get; set; }
        public string AssemblyPath { get; set; }
    }

    //--------------------------------------------------------------------------------

    /// <summary>
    /// Reads and writes the agents file, one tab-separated line an agent, in priority order.
    /// </summary>
    internal static class TransportAgentStore
    {
        /// <summary>
        /// The Exchange folder, or null when ExchangeInstallPath is not set.
        /// </summary>
        public static string InstallPath
        {
            get { return Environment.GetEnvironmentVariable("ExchangeInstallPath"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(InstallPath, "TransportRoles", "Shared", "agents.config"); }
        }

        public static List<TransportAgent> Load()
        {
            List<TransportAgent> agents = new List<TransportAgent>();
            if (File.Exists(FilePath))
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] fields = line.Split('\t');
                    agents.Add(new TransportAgent
                    {
                        Identity = fields[0],
                        Enabled = bool.Parse(fields[1]),
                        Priority = int.Parse(fields[2], CultureInfo.InvariantCulture),
                        TransportAgentFactory = fields[3],
                        AssemblyPath = fields[4]
                    });
                }
            }

            return agents;
        }

        public static void Save(List<TransportAgent> agents)
        {
            List<string> lines = new List<string>();
            foreach (TransportAgent agent in agents)
            {
                lines.Add(string.Join("\t", agent.Identity, agent.Enabled.ToString(), agent.Priority.ToString(CultureInfo.InvariantCulture),
                    agent.TransportAgentFactory, agent.AssemblyPath));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines);
        }

        /// <summary>
        /// Returns the agent of that identity, or null.
        /// </summary>
        public static TransportAgent Find(List<TransportAgent> agents, string identity)
        {
            return agents.Find(delegate(TransportAgent agent)
            {
                return string.Equals(agent.Identity, identity, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// A non-terminating error about an agent.
        /// </summary>
        public static ErrorRecord Error(string message, string errorId, ErrorCategory category, string identity)
        {
            return new ErrorRecord(new InvalidOperationException(message), errorId, category, identity);
        }
    }

    //--------------------------------------------------------------------------------

    /// <summary>
    /// Install-TransportAgent: adds the agent, disabled, with the priority after the last agent's.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Install, "TransportAgent", SupportsShouldProcess = true)]
    public sealed class InstallTransportAgentCommand : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter(Mandatory = true)]
        public string AssemblyPath { get; set; }

        [Parameter(Mandatory = true)]
        public string TransportAgentFactory { get; set; }

        protected override void ProcessRecord()
        {
            List<TransportAgent> agents = TransportAgentStore.Load();
            if (TransportAgentStore.Find(agents, this.Name) != null)
            {
                this.WriteError(TransportAgentStore.Error(string.Format("Transport agent \"{0}\" already exists.", this.Name),
                    "TransportAgentExists", ErrorCategory.ResourceExists, this.Name));
            }
            else if (!File.Exists(this.AssemblyPath.Replace('\\', Path.DirectorySeparatorChar)))
            {
                this.WriteError(TransportAgentStore.Error(string.Format("The assembly \"{0}\" was not found.", this.AssemblyPath),
                    "AssemblyNotFound", ErrorCategory.ObjectNotFound, this.Name));
            }
            else if (this.ShouldProcess(this.Name))
            {
                int priority = (agents.Count == 0) ? 1 : agents[agents.Count - 1].Priority + 1;
                agents.Add(new TransportAgent
                {
                    Identity = this.Name,
                    Enabled = false,
                    Priority = priority,
                    TransportAgentFactory = this.TransportAgentFactory,
                    AssemblyPath = this.AssemblyPath
                });
                TransportAgentStore.Save(agents);
            }
        }
    }

    //--------------------------------------------------------------------------------

    /// <summary>
    /// A cmdlet that changes an existing agent; an error when there is no such agent.
    /// </summary>
    public abstract class ChangeTransportAgentCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Identity { get; set; }

        protected override void ProcessRecord()
        {
            List<TransportAgent> agents = TransportAgentStore.Load();
            TransportAgent agent = TransportAgentStore.Find(agents, this.Identity);
            if (agent == null)
            {
                this.WriteError(TransportAgentStore.Error(string.Format("Transport agent \"{0}\" was not found.", this.Identity),
                    "TransportAgentNotFound", ErrorCategory.ObjectNotFound, this.Identity));
            }
            else if (this.ShouldProcess(this.Identity))
            {
                this.Change(agents, agent);
                TransportAgentStore.Save(agents);
            }
        }

        protected abstract void Change(List<TransportAgent> agents, TransportAgent agent);
    }

    /// <summary>
    /// Enable-TransportAgent: enables the agent.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Enable, "TransportAgent", SupportsShouldProcess = true)]
    public sealed class EnableTransportAgentCommand : ChangeTransportAgentCommand
    {
        protected override void Change(List<TransportAgent> agents, TransportAgent agent)
        {
            agent.Enabled = true;
        }
    }

    /// <summary>
    /// Uninstall-TransportAgent: removes the agent.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Uninstall, "TransportAgent", SupportsShouldProcess = true)]
    public sealed class UninstallTransportAgentCommand : ChangeTransportAgentCommand
    {
        protected override void Change(List<TransportAgent> agents, TransportAgent agent)
        {
            agents.Remove(agent);
        }
    }

    //--------------------------------------------------------------------------------

    /// <summary>
    /// Get-TransportAgent: writes the agent, or nothing when there is no such agent.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "TransportAgent")]
    public sealed class GetTransportAgentCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Identity { get; set; }

        protected override void ProcessRecord()
        {
            TransportAgent agent = TransportAgentStore.Find(TransportAgentStore.Load(), this.Identity);
            if (agent != null)
            {
                this.WriteObject(agent);
            }
        }
    }

    /// <summary>
    /// Get-TransportServer: writes this server with its Replay Directory path.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "TransportServer")]
    public sealed class GetTransportServerCommand : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            PSObject server = new PSObject();
            server.Properties.Add(new PSNoteProperty("ReplayDirectoryPath",
                Path.Combine(TransportAgentStore.InstallPath, "TransportRoles", "Replay")));
            this.WriteObject(server);
        }
    }
}
