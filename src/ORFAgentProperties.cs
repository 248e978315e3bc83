/*
 * Plain data holder for one ORF agent's state (identity, assembly path, factory, installed and
 * enabled flags, priority), filled by the status query in Program.DoStatus and printed field by
 * field by Program.WriteORFAgentStatus.
 */
namespace Rensator.ORF.AgentInstaller
{
    internal class ORFAgentProperties
    {
        /// <summary>
        /// The string fields start as empty strings, so an instance that was never filled prints
        /// empty values rather than null.
        /// </summary>
        private string identity = string.Empty;
        private string assemblyPath = string.Empty;
        private string agentFactory = string.Empty;
        /// <summary>
        /// When Installed is false, human-readable status output hides the other fields, but the
        /// ORF output still writes all of them.
        /// </summary>
        private bool installed;
        private bool enabled;
        private int priority;

        public string Identity { get { return identity; } set { identity = value; } }
        public string AssemblyPath { get { return assemblyPath; } set { assemblyPath = value; } }
        public string AgentFactory { get { return agentFactory; } set { agentFactory = value; } }

        public bool Installed { get { return installed; } set { installed = value; } }
        public bool Enabled { get { return enabled; } set { enabled = value; } }
        public int Priority { get { return priority; } set { priority = value; } }
    }
}
