// Stand-in for Windows PowerShell's RunspaceConfiguration, which PowerShell 7 dropped along
// with snap-ins. It holds a real InitialSessionState, so the runspace made from it is the real
// PowerShell 7 engine; AddPSSnapIn adds the cmdlets of a snap-in registered in this folder.
using System;
using System.Reflection;

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// Configuration of a runspace: the snap-ins whose cmdlets it offers.
    /// </summary>
    public sealed class RunspaceConfiguration
    {
        private readonly InitialSessionState initialSessionState;

        private RunspaceConfiguration()
        {
            this.initialSessionState = InitialSessionState.Create();
            this.initialSessionState.LanguageMode = PSLanguageMode.FullLanguage;
        }

        /// <summary>
        /// Creates an empty runspace configuration.
        /// </summary>
        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        /// <summary>
        /// Adds the cmdlets of a registered snap-in. Throws PSArgumentException when no snap-in of
        /// that name is registered on this machine.
        /// </summary>
        /// <param name="name">Name of the snap-in.</param>
        /// <param name="warning">Receives a warning raised while loading the snap-in, if any.</param>
        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            Type[] cmdletTypes = ExchangeShell.ExchangeManagementSnapIn.GetCmdletTypes(name);
            if (cmdletTypes == null)
            {
                throw new PSArgumentException(string.Format("The Windows PowerShell snap-in '{0}' is not installed on this machine.", name));
            }

            foreach (Type cmdletType in cmdletTypes)
            {
                CmdletAttribute attribute = cmdletType.GetCustomAttribute<CmdletAttribute>();
                this.initialSessionState.Commands.Add(
                    new SessionStateCmdletEntry(attribute.VerbName + "-" + attribute.NounName, cmdletType, null));
            }
        }

        /// <summary>
        /// Lets RunspaceFactory.CreateRunspace take the configuration as the session state it holds.
        /// </summary>
        public static implicit operator InitialSessionState(RunspaceConfiguration configuration)
        {
            return configuration.initialSessionState;
        }
    }
}
