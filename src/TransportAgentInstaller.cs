/*
 * Wraps a PowerShell runspace loaded with the Exchange management snap-in and runs transport agent
 * cmdlets in it as text commands. Initialize creates and opens the runspace; each public command
 * method first checks that it exists, builds a command line with every string argument
 * single-quoted by QuoteArgument, and runs it through InvokePowerShellCmdlet, which turns any
 * reported non-terminating error into a PowerShellInvokeError. GetTransportAgent reads the single
 * returned agent object member by member, checking each member's runtime type before copying it
 * into a TransportAgentProperties. The runspace is the only shared state and is released by
 * Uninitialize or Dispose, after which Initialize must run again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;

namespace Rensator.ORF.AgentInstaller
{
    //--------------------------------------------------------------------------------

    internal class TransportAgentInstaller : IDisposable
    {
        /// <summary>
        /// Null until Initialize creates it and again after Uninitialize or Dispose;
        /// CheckInitialized treats null as not ready.
        /// </summary>
        private Runspace runspace;

        //----------------------------------------------------------------------------

        private void CheckInitialized()
        {
            if (runspace == null)
            {
                // Turns use before Initialize into an AgentInstallerError, which AgentApplication
                // catches and reports as a message.
                throw new AgentInstallerError("The Transport Agent Installer is not initialized.");
            }
        }

        //----------------------------------------------------------------------------

        private static string QuoteArgument(string value)
        {
            // Wraps the value in a PowerShell single-quoted string, where nothing is expanded and
            // a quote character is escaped by writing it twice.
            StringBuilder quoted = new StringBuilder("'");
            foreach (char ch in value ?? string.Empty)
            {
                quoted.Append(ch);
                // PowerShell treats the typographic single quotes as well as the ASCII one as
                // string delimiters, so each is doubled; for example it's becomes 'it''s', and a
                // null or empty value becomes ''.
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                {
                    quoted.Append(ch);
                }
            }
            quoted.Append('\'');
            return quoted.ToString();
        }

        //----------------------------------------------------------------------------

        private object TypeSafeGetTransportAgentMember(PSObject psObject, string memberName, object memberValueType)
        {
            // The third argument is only a sample value whose runtime type is the expected one, so
            // passing a bool means the member must hold a System.Boolean. A missing member or a
            // different type throws AgentInstallerError instead of returning null.
            object memberValue = null;

            PSMemberInfo mbr = psObject.Members[memberName];
            if (mbr != null)
            {
                // Exact type match only; a derived type or a boxed value of another numeric type,
                // such as a long against an int sample, is rejected.
                if (mbr.Value.GetType() == memberValueType.GetType())
                {
                    memberValue = mbr.Value;
                }
                else
                {
                    throw new AgentInstallerError(
                        string.Format("Unexpected transport agent member type {0} for property {1}. Type expected: {2}.",
                            mbr.Value.GetType().ToString(),
                            memberName,
                            memberValueType.GetType().ToString()));
                }
            }
            else
            {
                throw new AgentInstallerError(string.Format("Missing transport agent property \"{0}\".", memberName));
            }

            return memberValue;
        }

        //------------------------------------------------------------------

        private object TypeSafeGetTransportAgentMember(PSObject psObject, string memberName, List<string> memberValueTypeNames)
        {
            // Same check as the overload above, but the member's full type name may match any
            // entry in the list, compared without regard to case, so members that Exchange returns
            // either as plain strings or as its own types both pass.
            object memberValue = null;

            PSMemberInfo mbr = psObject.Members[memberName];
            if (mbr != null)
            {
                // Type.ToString gives the namespace-qualified name, for example System.String, so
                // the list entries must be full names too.
                string psMemberObjectTypeName = mbr.Value.GetType().ToString();
                bool bFound = memberValueTypeNames.Exists(delegate(string typeNameListMember)
                {
                    return typeNameListMember.Equals(psMemberObjectTypeName, StringComparison.OrdinalIgnoreCase);
                }
                );
                if (bFound)
                {
                    memberValue = mbr.Value;
                }
                else
                {
                    throw new AgentInstallerError(
                        string.Format("Unexpected transport agent member type {0} for property {1}. One of the following types were expected: {2}.",
                            mbr.Value.GetType().ToString(),
                            memberName,
                            string.Join(", ", memberValueTypeNames.ToArray())));
                }
            }
            else
            {
                throw new AgentInstallerError(string.Format("Missing transport agent property \"{0}\".", memberName));
            }

            return memberValue;
        }

        //----------------------------------------------------------------------------

        private static Collection<PSObject> InvokePowerShellCmdlet(Runspace runspace, string command)
        {
            Collection<PSObject>    results = null;
            IList                   errorList;

            // The false argument keeps the command out of the runspace history.
            Pipeline pipeLine = runspace.CreatePipeline(command, false);
            try
            {
                using (pipeLine)
                {
                    // Invoke throws on terminating errors, which reach the caller unwrapped;
                    // non-terminating errors are only collected on the pipeline's error stream.
                    results = pipeLine.Invoke();

                    // Read after Invoke has finished, so NonBlockingRead returns every error the
                    // command wrote; any one of them fails the call even if results were also
                    // produced.
                    errorList = pipeLine.Error.NonBlockingRead();
                }  // using

                if (errorList != null && errorList.Count > 0)
                {
                    // Raised after the using block has disposed the pipeline, carrying the command
                    // text and the collected errors.
                    throw new PowerShellInvokeError(command, errorList);
                }
            }  // try
            finally
            {
                pipeLine = null;
            }

            return results;
        }

        //----------------------------------------------------------------------------

        public void Initialize()
        {
            // The Exchange 2007 snap-in is tried first and the 2010 one only when the first name
            // is rejected with a PSArgumentException; any other exception from the first attempt
            // propagates unwrapped.
            RunspaceConfiguration   runspaceConfiguration = RunspaceConfiguration.Create();
            PSSnapInException       psSnapInException = null;
            try
            {
                // Try to add the management snap-in of Exchange 2007.
                runspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out psSnapInException);
            }
            catch (System.Management.Automation.PSArgumentException)
            {
                // Try to add the management snap-in of Exchange 2010.
                try
                {
                    // A failure here is wrapped in AgentInstallerError so the caller gets one
                    // message for both missing snap-ins.
                    runspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out psSnapInException);
                }
                catch (Exception ex)
                {
                    throw new AgentInstallerError("Unable to load Exchange PowerShell management snap-ins. Reason: " + ex.Message);
                }
            }

            // Reached only after one snap-in was added; the opened runspace is kept and reused by
            // every later command.
            runspace = RunspaceFactory.CreateRunspace(runspaceConfiguration);
            runspace.Open();
        }

        //----------------------------------------------------------------------------

        public void Uninitialize()
        {
            // Same release as Dispose but without suppressing finalization; the finally clears the
            // field even if Dispose throws, so the runspace is never released twice.
            if (runspace != null)
            {
                try
                {
                    runspace.Dispose();
                }
                finally
                {
                    runspace = null;
                }
            }
        }

        //----------------------------------------------------------------------------

        public void InstallTransportAgent(string name, string assemblyPath, string agentFactory)
        {
            CheckInitialized();

            // Confirm:$false turns off the cmdlet's confirmation prompt, which would otherwise
            // need interactive input this runspace has no way to give.
            string  command = string.Format(
                "Install-TransportAgent -Name {0} -AssemblyPath {1} -TransportAgentFactory {2} -Confirm:$false",
                QuoteArgument(name),
                QuoteArgument(assemblyPath),
                QuoteArgument(agentFactory));

            InvokePowerShellCmdlet(runspace, command);
        }

        //----------------------------------------------------------------------------

        public void UninstallTransportAgent(string identity)
        {
            CheckInitialized();

            string  command = string.Format(
                "Uninstall-TransportAgent -Identity {0} -Confirm:$false",
                QuoteArgument(identity));

            InvokePowerShellCmdlet(runspace, command);
        }

        //----------------------------------------------------------------------------

        public void EnableTransportAgent(string identity)
        {
            CheckInitialized();

            string  command = string.Format(
                "Enable-TransportAgent -Identity {0} -Confirm:$false",
                QuoteArgument(identity));

            InvokePowerShellCmdlet(runspace, command);
        }

        //----------------------------------------------------------------------------

        public void DisableTransportAgent(string identity)
        {
            CheckInitialized();

            string  command = string.Format(
                "Disable-TransportAgent -Identity {0} -Confirm:$false",
                QuoteArgument(identity));

            InvokePowerShellCmdlet(runspace, command);
        }

        //----------------------------------------------------------------------------

        public void SetTransportAgentPriority(string identity, int priority)
        {
            CheckInitialized();

            // Priority is inserted unquoted, since an int formats to digits and an optional minus
            // sign with nothing that needs escaping.
            string  command = string.Format(
                "Set-TransportAgent -Identity {0} -Priority {1} -Confirm:$false",
                QuoteArgument(identity),
                priority);

            InvokePowerShellCmdlet(runspace, command);
        }

        //----------------------------------------------------------------------------

        public bool GetTransportAgent(string identity, out TransportAgentProperties agentProperties)
        {
            CheckInitialized();

            // Returns false with null properties when the cmdlet returns no object, true with the
            // properties when it returns exactly one, and throws AgentInstallerError when it
            // returns more.
            bool                        agentFound = false;
            agentProperties = null;

            string  command = string.Format(
                "Get-TransportAgent -Identity {0}",
                QuoteArgument(identity));

            Collection<PSObject> transportAgentObjs = InvokePowerShellCmdlet(runspace, command);
            if (transportAgentObjs != null)
            {
                if (transportAgentObjs.Count == 1)
                {
                    // The fresh object's own property values are passed below as type samples, so
                    // the expected member types follow the property types of
                    // TransportAgentProperties.
                    agentProperties = new TransportAgentProperties();

                    // Expected types of the Get-TransportAgent object members:
                    //  Enabled  = bool
                    //  Priority = int
                    //  TransportAgentFactory = string
                    //  Identity = string or Microsoft.Exchange.Management.AgentTasks.TransportAgentObjectId
                    //  AssemblyPath = string or Microsoft.Exchange.Data.LocalLongFullPath

                    agentProperties.Enabled = (bool) TypeSafeGetTransportAgentMember(transportAgentObjs[0], "Enabled", agentProperties.Enabled);
                    agentProperties.Priority = (int) TypeSafeGetTransportAgentMember(transportAgentObjs[0], "Priority", agentProperties.Priority);
                    agentProperties.AgentFactory = (string) TypeSafeGetTransportAgentMember(transportAgentObjs[0], "TransportAgentFactory", agentProperties.AgentFactory);

                    List<string> identityTypeNames = new List<string>();
                    // The first accepted name is the runtime type of the current Identity value,
                    // which lets a plain string pass; ToString then turns either accepted type
                    // into the stored text.
                    identityTypeNames.Add(agentProperties.Identity.GetType().ToString());
                    identityTypeNames.Add("Microsoft.Exchange.Management.AgentTasks.TransportAgentObjectId");
                    agentProperties.Identity = TypeSafeGetTransportAgentMember(transportAgentObjs[0], "Identity", identityTypeNames).ToString();

                    List<string> assemblyPathTypeNames = new List<string>();
                    assemblyPathTypeNames.Add(agentProperties.AssemblyPath.GetType().ToString());
                    assemblyPathTypeNames.Add("Microsoft.Exchange.Data.LocalLongFullPath");
                    // AssemblyPath uses the same two-name scheme, accepting the Exchange path type
                    // as well as the property's own type, and is stored as text.
                    agentProperties.AssemblyPath = TypeSafeGetTransportAgentMember(transportAgentObjs[0], "AssemblyPath", assemblyPathTypeNames).ToString();

                    agentFound = true;
                }
                else if (transportAgentObjs.Count > 1)
                {
                    throw new AgentInstallerError(
                        string.Format(
                        "More than one transport agents with the identity \"{0}\" were found.",
                        identity));
                }
            }  // Collection != null

            return agentFound;
        }

        //----------------------------------------------------------------------------

        public string GetReplayDirectoryPath()
        {
            CheckInitialized();

            // Returns an empty string, not null, when no server object or no ReplayDirectoryPath
            // value comes back.
            string replayDirectoryPath = string.Empty;

            string command = "Get-TransportServer";

            Collection<PSObject> transportServerObjs = InvokePowerShellCmdlet(runspace, command);
            // Only the first returned server object is read; any further transport server objects
            // in the result are ignored.
            if (transportServerObjs != null && transportServerObjs.Count >= 1)
            {
                PSMemberInfo mbrReplayDirectoryPath = transportServerObjs[0].Members["ReplayDirectoryPath"];
                if (mbrReplayDirectoryPath != null && mbrReplayDirectoryPath.Value != null)
                {
                    // ToString flattens whatever path type the cmdlet returns into plain text.
                    replayDirectoryPath = mbrReplayDirectoryPath.Value.ToString();
                }
            }

            return replayDirectoryPath;
        }

        //----------------------------------------------------------------------------

        ~TransportAgentInstaller()
        {
            // Runs only when Dispose was not called, and releases the runspace through the same
            // path without suppressing finalization.
            Dispose(false);
        }

        //----------------------------------------------------------------------------

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Releases the runspace whether or not Uninitialize already ran, since the null check
            // turns a second release into a no-op.
            if (runspace != null)
            {
                try
                {
                    runspace.Dispose();
                }
                finally
                {
                    runspace = null;
                }
            }

            if (disposing)
            {
                // Skipped when called from the finalizer, where the object is already being
                // finalized.
                GC.SuppressFinalize(this);
            }
        }

        //================================================================================

    }  // class TransportAgentInstaller

    //================================================================================
}
