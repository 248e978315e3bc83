/*
 * Plain data holder for a transport agent's identity, assembly path, factory, enabled flag and
 * priority; unlike ORFAgentProperties, it has no installed flag.
 */
namespace Rensator.ORF.AgentInstaller
{
    internal class TransportAgentProperties
    {
        /// <summary>
        /// The string fields start empty rather than null, so reading a property of a fresh
        /// instance yields an empty string.
        /// </summary>
        private string identity = string.Empty;
        private string assemblyPath = string.Empty;
        private string agentFactory = string.Empty;
        private bool enabled;
        /// <summary>
        /// Priority defaults to 0 and Enabled to false until they are set.
        /// </summary>
        private int priority;

        public string Identity { get { return identity; } set { identity = value; } }
        public string AssemblyPath { get { return assemblyPath; } set { assemblyPath = value; } }
        public string AgentFactory { get { return agentFactory; } set { agentFactory = value; } }

        public bool Enabled { get { return enabled; } set { enabled = value; } }
        public int Priority { get { return priority; } set { priority = value; } }
    }
}
