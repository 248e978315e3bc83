/*
 * Installs, uninstalls and reports on two Exchange transport agents, an SMTP receive agent and a
 * routing agent, by turning each request into calls on one TransportAgentInstaller that this
 * object owns. Initialize must run before any other public method, because every helper and
 * GetReplayDirectoryPath call through the installer field it sets. Each public operation handles
 * the receive agent first and moves to the routing agent only when the first step returned no
 * error, so a failure stops the chain partway. Installer and PowerShell errors are caught per
 * agent and turned into message strings, and the public methods report success as an empty message
 * and a true result.
 */
using System;

namespace Rensator.ORF.AgentInstaller
{
    //------------------------------------------------------------------------------------

    internal class AgentApplication : IDisposable
    {
        // The next command will install the VS SMTP Receive Agent:
        // Install-TransportAgent -Name "Rensator ORF SMTP Receive Agent" -AssemblyPath "C:\Program Files\Rensator ORF\orftagent.dll" -TransportAgentFactory "Rensator.ORF.TransportAgents.VSSmtpReceiveAgentFactory"

        private const string ORF_SMTPRECEIVE_AGENT_IDENTITY = "Rensator ORF SMTP Receive Agent";
        private const int ORF_SMTPRECEIVE_AGENT_PRIORITY = 0;
        private const string ORF_SMTPRECEIVE_AGENT_FACTORY_NAME = "Rensator.ORF.TransportAgents.VSSmtpReceiveAgentFactory";
        private const string ORF_SMTPRECEIVE_AGENT_BINARY_NAME = "orftagent.dll";

        private const string ORF_ROUTING_AGENT_IDENTITY = "Rensator ORF Routing Agent";
        private const int ORF_ROUTING_AGENT_PRIORITY = 0;
        private const string ORF_ROUTING_AGENT_FACTORY_NAME = "Rensator.ORF.TransportAgents.VSRoutingAgentFactory";
        /// <summary>
        /// Both agents are loaded from the same binary, so the two install calls build the same
        /// assembly path and differ only in identity and factory class.
        /// </summary>
        private const string ORF_ROUTING_AGENT_BINARY_NAME = "orftagent.dll";

        /// <summary>
        /// Owned by this object: created in Initialize and released by Uninitialize or Dispose, and
        /// null before Initialize and after release.
        /// </summary>
        private TransportAgentInstaller installer;

        //--------------------------------------------------------------------------------

        private string InstallAgent(string identity, string factoryName, string assemblyFileSpec)
        {
            // Returns an empty string on success or when the agent already exists, otherwise a
            // message naming the agent and the underlying error; exceptions other than the two
            // caught types propagate to the caller.
            string retVal = "";

            try
            {
                TransportAgentProperties    agentProps;
                // Installs only when no agent with this identity exists; an existing agent is left
                // as it is, neither reinstalled nor enabled, so running install twice reports no
                // error.
                if (!installer.GetTransportAgent(identity, out agentProps))
                {
                    installer.InstallTransportAgent(identity, assemblyFileSpec, factoryName);
                    // Enable follows install because the agent must be registered before it can be
                    // switched on; if install throws, enable is skipped and the catch below
                    // reports the failure.
                    installer.EnableTransportAgent(identity);
                }
            }
            catch (AgentInstallerError ex)
            {
                retVal = String.Format("Could not install or enable the \"{0}\" transport agent.\r\n" +
                    "{1}", identity, ex.Message);
            }
            catch (PowerShellInvokeError ex)
            {
                retVal = String.Format("Could not install or enable the \"{0}\" transport agent due to a PowerShell command error.\r\n" +
                    "{1}", identity, ex.Message);
            }

            return retVal;
        }

        //--------------------------------------------------------------------------------

        private string UninstallAgent(string identity)
        {
            // Returns an empty string on success or when the agent is already absent, so
            // uninstalling twice reports no error.
            string retVal = "";

            try
            {
                TransportAgentProperties    agentProps;
                if (installer.GetTransportAgent(identity, out agentProps))
                {
                    installer.UninstallTransportAgent(identity);
                }
            }
            catch (AgentInstallerError ex)
            {
                retVal = String.Format("Could not uninstall the \"{0}\" transport agent.\r\n" +
                    "{1}", identity, ex.Message);
            }
            catch (PowerShellInvokeError ex)
            {
                retVal = String.Format("Could not uninstall \"{0}\" transport agent due to a PowerShell command error.\r\n" +
                    "{1}", identity, ex.Message);
            }

            return retVal;
        }

        //--------------------------------------------------------------------------------

        private string GetAgentStatus(string identity, ORFAgentProperties propsORF)
        {
            // Fills the caller's propsORF in place instead of returning a new object; when a
            // caught error occurs the query fails before any field is assigned, so propsORF keeps
            // the values it had.
            string retVal = "";

            try
            {
                TransportAgentProperties    agentProps;
                if (installer.GetTransportAgent(identity, out agentProps))
                {
                    propsORF.Installed = true;
                    propsORF.Enabled = agentProps.Enabled;
                    propsORF.AgentFactory = agentProps.AgentFactory;
                    propsORF.AssemblyPath = agentProps.AssemblyPath;
                    propsORF.Priority = agentProps.Priority;
                    propsORF.Identity = agentProps.Identity;
                }
                else
                {
                    // An absent agent is reported as not installed and not enabled, with empty
                    // paths and priority 0, but Identity keeps the requested name so callers can
                    // still tell which agent the entry describes.
                    propsORF.Installed = false;
                    propsORF.Enabled = false;
                    propsORF.AgentFactory = "";
                    propsORF.AssemblyPath = "";
                    propsORF.Priority = 0;
                    propsORF.Identity = identity;
                }
            }
            catch (AgentInstallerError ex)
            {
                retVal = String.Format("Could not get the status of the \"{0}\" transport agent.\r\n" +
                    "{1}", identity, ex.Message);
            }
            catch (PowerShellInvokeError ex)
            {
                retVal = String.Format("Could not get the status of the \"{0}\" transport agent due to a PowerShell command error.\r\n" +
                    "{1}", identity, ex.Message);
            }

            return retVal;
        }

        //--------------------------------------------------------------------------------
        // Name: Initialize
        // Desc: Performs object initialization
        //--------------------------------------------------------------------------------

        public void Initialize()
        {
            // Create the TransportAgentInstaller object
            installer = new TransportAgentInstaller();
            // The field is assigned before the installer's own Initialize runs, so if that call
            // throws, Uninitialize or Dispose can still release the object.
            installer.Initialize();
        }

        //----------------------------------------------------------------------------
        // Name: Uninitialize
        // Desc: Performs object finalization
        //----------------------------------------------------------------------------

        public void Uninitialize()
        {
            // Can be called more than once or before Initialize, because the field is checked here
            // and cleared at the end.
            if (installer != null)
            {
                try
                {
                    // The nested finally blocks make Dispose run even if Uninitialize throws, and
                    // clear the field even if Dispose throws, so the same installer is never
                    // released twice.
                    try
                    {
                        installer.Uninitialize();
                    }
                    finally
                    {
                        installer.Dispose();
                    }
                }
                finally
                {
                    installer = null;
                }
            }  // if
        }

        //----------------------------------------------------------------------------
        // Name: InstallORFAgent
        // Desc: Installs and enables the Rensator ORF transport agents
        //       Returns true if all is installed correctly, in which case errorMessage
        //       contains an empty string. Otherwise errorMessage contains the 
        //       corresponding error message.
        //----------------------------------------------------------------------------

        public bool InstallORFAgent(string assemblyPath, out string errorMessage)
        {
            errorMessage = "";

            // assemblyPath is the folder without a trailing backslash. Example: C:\Program
            // Files\Rensator ORF gives C:\Program Files\Rensator ORF\orftagent.dll.
            string assemblyFileSpec = assemblyPath + @"\" + ORF_SMTPRECEIVE_AGENT_BINARY_NAME;
            errorMessage = InstallAgent(ORF_SMTPRECEIVE_AGENT_IDENTITY, ORF_SMTPRECEIVE_AGENT_FACTORY_NAME, assemblyFileSpec);
            // The routing agent is tried only if the receive agent succeeded; if routing then
            // fails, the receive agent stays installed and the message describes the routing
            // failure.
            if (errorMessage == String.Empty)
            {
                assemblyFileSpec = assemblyPath + @"\" + ORF_ROUTING_AGENT_BINARY_NAME;
                errorMessage = InstallAgent(ORF_ROUTING_AGENT_IDENTITY, ORF_ROUTING_AGENT_FACTORY_NAME, assemblyFileSpec);
            }

            return (errorMessage.Length == 0);
        }

        //----------------------------------------------------------------------------
        // Name: UninstallORFAgent
        // Desc: Uninstalls the Rensator ORF transport agents
        //       Returns true if all is uninstalled correctly, in which case errorMessage
        //       contains an empty string. Otherwise errorMessage contains the 
        //       corresponding error message.
        //----------------------------------------------------------------------------

        public bool UninstallORFAgent(out string errorMessage)
        {
            errorMessage = "";

            // Same receive-then-routing order as installation; a failure on the receive agent
            // leaves the routing agent in place and untouched.
            errorMessage = UninstallAgent(ORF_SMTPRECEIVE_AGENT_IDENTITY);
            if (errorMessage == String.Empty)
            {
                errorMessage = UninstallAgent(ORF_ROUTING_AGENT_IDENTITY);
            }

            return (errorMessage.Length == 0);
        }

        //----------------------------------------------------------------------------
        // Name: GetORFAgentStatus
        // Desc: Gets the status of the Rensator ORF transport agents.
        //       Returns true if the status can and has been obtained, in which case
        //       errorMessage contains an empty string. Otherwise errorMessage contains
        //       the corresponding error message.
        //----------------------------------------------------------------------------

        public bool GetORFAgentStatus(out ORFAgentProperties smtpReceiveAgentProps, out ORFAgentProperties routingAgentProps, out string errorMessage)
        {
            errorMessage = "";
            // Both result objects are created before any query so the out parameters are never
            // null, even when the routing query is skipped after an error.
            smtpReceiveAgentProps = new ORFAgentProperties();
            routingAgentProps = new ORFAgentProperties();

            errorMessage = GetAgentStatus(ORF_SMTPRECEIVE_AGENT_IDENTITY, smtpReceiveAgentProps);
            if (errorMessage == String.Empty)
            {
                errorMessage = GetAgentStatus(ORF_ROUTING_AGENT_IDENTITY, routingAgentProps);
            }

            return (errorMessage.Length == 0);
        }

        //----------------------------------------------------------------------------
        // Name: GetReplayDirectoryPath
        // Desc: Gets the path where the Transport Server spools messages that could not
        //       be processed (replayed) by Agents.
        //       Returns true if the config info can and has been obtained, in which case
        //       errorMessage contains an empty string. Otherwise errorMessage contains
        //       the corresponding error message.
        //----------------------------------------------------------------------------

        public bool GetReplayDirectoryPath(out string replayDirectoryPath, out string errorMessage)
        {
            errorMessage = string.Empty;
            replayDirectoryPath = string.Empty;

            try
            {
                // An empty path with a true result means the server query returned no object or no
                // ReplayDirectoryPath value.
                replayDirectoryPath = installer.GetReplayDirectoryPath();
            }
            catch (AgentInstallerError ex)
            {
                errorMessage = string.Format("Could not get the Replay Directory path.\r\n" +
                    "{0}", ex.Message);
            }
            catch (PowerShellInvokeError ex)
            {
                errorMessage = string.Format("Could not get the Replay Directory path due to a PowerShell command error.\r\n" +
                    "{0}", ex.Message);
            }

            return (errorMessage.Length == 0);
        }

        //----------------------------------------------------------------------------

        ~AgentApplication()
        {
            // Runs only if Dispose was never called, because Dispose suppresses finalization.
            Dispose(false);
        }

        //----------------------------------------------------------------------------

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Unlike Uninitialize, this releases the installer through Dispose alone, without
            // calling its Uninitialize; the installer's own Dispose releases its runspace either
            // way.
            if (installer != null)
            {
                try
                {
                    installer.Dispose();
                }
                finally
                {
                    installer = null;
                }
            }

            if (disposing)
            {
                // Called after the release, so finalization stays enabled if disposing the
                // installer throws; the finalizer then finds a null field and does nothing.
                GC.SuppressFinalize(this);
            }
        }

        //================================================================================

    }  // class AgentApplication
    //--------------------------------------------------------------------------------
}
