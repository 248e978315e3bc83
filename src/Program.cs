/*
 * Entry point of the command-line tool: Main parses the arguments, runs one action and stores the
 * result in the process exit code. Install, uninstall, status and replay-directory each create an
 * AgentApplication, call Initialize, do the work, then call Uninitialize in a finally block. Each
 * of these four turns either the returned error text or a caught exception into one message.
 * LogError prints that message as an ERROR line, or, when ORF output was requested, as one Base64
 * line of its UTF-8 bytes. Status and path results use the same encoding.
 */
using System;
using System.Text;
using System.IO;

namespace Rensator.ORF.AgentInstaller
{
    /// <summary>
    /// Specifies the actions that the tool can perform.
    /// </summary>
    internal enum ToolActions
    {
        /// <summary>
        /// Chosen by ParameterParser from the action switch; Main dispatches on it, and Help is
        /// also the default value of Parameters.Actions.
        /// </summary>
        Install,
        Uninstall,
        Status,
        GetReplayDirectoryPath,
        Help
    }

    internal enum ToolExitCodes
    {
        /// <summary>
        /// Cast to int and written to Environment.ExitCode: 0 after success, 255 after a parse
        /// failure, an action error or an exception.
        /// </summary>
        Ok = 0,
        Error = 255
    }

    /// <summary>
    /// Represents the installer program.
    /// </summary>
    public sealed class Program
    {
        /// <summary>
        /// Log an error.
        /// </summary>
        /// <param name="errorMessage">String with the error message.</param>
        /// <param name="outputForORF">True if the message should be output for ORF to understand it.</param>
        private void LogError(string errorMessage, bool outputForORF)
        {
            // In ORF mode the message becomes a single Base64 line with no prefix, so CR/LF inside
            // multi-line errors such as stack traces cannot split it; e.g. 'Hi' is written as
            // 'SGk='.
            if (outputForORF)
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(errorMessage);
                Console.WriteLine(Convert.ToBase64String(bytes));
            }
            else
            {
                Console.WriteLine("ERROR: " + errorMessage);
            }
        }

        /// <summary>
        /// Display the help page for the tool.
        /// </summary>
        /// <param name="optionalErrorMessage">Optional error message to be included at the beginning of the help page.</param>
        private void DisplayHelp(string optionalErrorMessage)
        {
            // Output the error message and then the help page.
            if (optionalErrorMessage != null && optionalErrorMessage.Length > 0)
            {
                // The extra CR/LF leaves a blank line between the error and the help text.
                Console.WriteLine("ERROR: " + optionalErrorMessage + "\r\n");
            }

            // The help text is the HelpPage string from the project's resources.
            Console.WriteLine(Properties.Resources.HelpPage);
        }

        /// <summary>
        /// Display the help page for the tool.
        /// </summary>
        private void DisplayHelp()
        {
            // An empty message makes the other overload skip the ERROR line and print only the
            // help page.
            this.DisplayHelp(string.Empty);
        }

        /// <summary>
        /// Install the ORF Transport Agent.
        /// </summary>
        /// <param name="outputForORF">True if the program output should be in a format that ORF understands.</param>
        /// <returns>Tool exit code to be returned to the shell</returns>
        private ToolExitCodes DoInstall(bool outputForORF)
        {
            string errorMessage = "";
            // The working directory, not the folder of the executable, is what InstallORFAgent
            // receives, so starting the tool from another folder changes the path passed on.
            string currentDirectory = Directory.GetCurrentDirectory();

            try
            {
                // Try and install the Transport Agent
                using (AgentApplication agentApplication = new AgentApplication())
                {
                    // Initialize runs before the inner try, so if it throws, Uninitialize is
                    // skipped and the outer catch reports the exception.
                    agentApplication.Initialize();
                    try
                    {
                        // The success text is printed only in human mode; in ORF mode a successful
                        // install writes nothing and only exit code 0 reports it.
                        if (agentApplication.InstallORFAgent(currentDirectory, out errorMessage))
                        {
                            if (!outputForORF)
                            {
                                Console.WriteLine(
                                    "The ORF Transport Agent for Exchange 2007/2010 was installed and enabled\r\n" +
                                    "successfully.\r\n" +
                                    "\r\n" +
                                    "Note that the MSExchangeTransport service has to be restarted to finish the\r\n" +
                                    "installation.");
                            }
                        }
                    }
                    finally
                    {
                        // Runs whether the install call returns or throws, and before the using
                        // block disposes the object.
                        agentApplication.Uninitialize();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the constructor or from Initialize, replaces
                // errorMessage with the type name, message and stack trace.
                errorMessage = string.Format(
                    "Unexpected error while installing or enabling the ORF Transport agent.\r\n" +
                    "Type: {0}\r\nMessage: \"{1}\".\r\nStack trace:\r\n{2}",
                    ex.GetType().Name,
                    ex.Message,
                    ex.StackTrace);
            }

            // errorMessage is an out argument, so after a completed call it holds whatever
            // InstallORFAgent assigned; any non-empty text counts as failure.
            if (errorMessage != String.Empty)
            {
                this.LogError(errorMessage, outputForORF);
            }

            // The exit code is derived from the message text alone, matching the check above.
            return (errorMessage == string.Empty) ? ToolExitCodes.Ok : ToolExitCodes.Error;
        }

        /// <summary>
        /// Uninstall the ORF Transport Agent.
        /// </summary>
        /// <param name="outputForORF">True if the program output should be in a format that ORF understands.</param>
        /// <returns>Tool exit code to be returned to the shell</returns>
        private ToolExitCodes DoUninstall(bool outputForORF)
        {
            string errorMessage = "";

            try
            {
                // Try and uninstall the Transport Agent
                using (AgentApplication agentApplication = new AgentApplication())
                {
                    agentApplication.Initialize();
                    try
                    {
                        // Uninstalling needs no directory, unlike install; the success text is
                        // again printed only for human output.
                        if (agentApplication.UninstallORFAgent(out errorMessage))
                        {
                            if (!outputForORF)
                            {
                                Console.WriteLine(
                                    "The ORF Transport Agent for Exchange 2007/2010 was uninstalled successfully.\r\n" +
                                    "\r\n" +
                                    "Note that the MSExchangeTransport service has to be restarted to finish the\r\n" +
                                    "uninstallation.");
                            }
                        }
                    }
                    finally
                    {
                        // Always paired with the Initialize call above, even when
                        // UninstallORFAgent throws.
                        agentApplication.Uninitialize();
                    }
                }
            }
            catch (Exception ex)
            {
                // Same reporting as install, with a wording that names the uninstall step.
                errorMessage = string.Format(
                    "Unexpected error while uninstalling the ORF Transport agent.\r\n" +
                    "Type: {0}\r\nMessage: \"{1}\".\r\nStack trace:\r\n{2}",
                    ex.GetType().Name,
                    ex.Message,
                    ex.StackTrace);
            }

            if (errorMessage != string.Empty)
            {
                this.LogError(errorMessage, outputForORF);
            }

            // 0 when no message was produced, 255 otherwise.
            return (errorMessage == string.Empty) ? ToolExitCodes.Ok : ToolExitCodes.Error;
        }

        /// <summary>
        /// Writes the ORF SMTP Receive and Routing Agents status.
        /// </summary>
        /// <param name="smtpReceiveAgentProps">Properties of the SMTP Receive Agent</param>
        /// <param name="routingAgentProps">Properties of the Routing Agent</param>
        /// <param name="outputForORF">True if the program output should be in a format that ORF understands.</param>
        private void WriteORFAgentStatus(ORFAgentProperties smtpReceiveAgentProps, ORFAgentProperties routingAgentProps, bool outputForORF)
        {
            // Both agents' properties come from one GetORFAgentStatus call in DoStatus and are
            // written in the same layout, receive agent first.
            if (outputForORF)
            {
                // The ORF format is twelve CR/LF-terminated lines, six per agent, in a fixed
                // order: identity, Installed/NotInstalled, Enabled/NotEnabled, priority, factory
                // and path. All twelve lines are Base64-encoded together as one console line, so
                // any change to the order or keywords changes what a line-based reader receives.
                StringBuilder sb = new StringBuilder();

                // Transport Agent
                sb.Append(smtpReceiveAgentProps.Identity);
                sb.Append("\r\n");
                sb.Append(smtpReceiveAgentProps.Installed ? "Installed" : "NotInstalled");
                sb.Append("\r\n");
                sb.Append(smtpReceiveAgentProps.Enabled ? "Enabled" : "NotEnabled");
                sb.Append("\r\n");
                // Priority is appended as its decimal text, e.g. 5 becomes '5'.
                sb.Append(smtpReceiveAgentProps.Priority);
                sb.Append("\r\n");
                sb.Append(smtpReceiveAgentProps.AgentFactory);
                sb.Append("\r\n");
                sb.Append(smtpReceiveAgentProps.AssemblyPath);
                sb.Append("\r\n");

                // Routing Agent
                sb.Append(routingAgentProps.Identity);
                sb.Append("\r\n");
                sb.Append(routingAgentProps.Installed ? "Installed" : "NotInstalled");
                sb.Append("\r\n");
                sb.Append(routingAgentProps.Enabled ? "Enabled" : "NotEnabled");
                sb.Append("\r\n");
                sb.Append(routingAgentProps.Priority);
                sb.Append("\r\n");
                sb.Append(routingAgentProps.AgentFactory);
                sb.Append("\r\n");
                sb.Append(routingAgentProps.AssemblyPath);
                sb.Append("\r\n");

                // Encoding the whole block at once means the trailing CR/LF pairs live inside the
                // Base64 text, and Console.WriteLine adds only one final newline.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                Console.WriteLine(Convert.ToBase64String(bytes));
            }
            else
            {
                Console.WriteLine("ORF SMTP Receive Agent");
                Console.WriteLine("======================");

                // Human mode lists the details only for an installed agent and otherwise prints a
                // single NOT installed line; ORF mode above always writes all six lines.
                if (smtpReceiveAgentProps.Installed)
                {
                    Console.WriteLine("  Identity   : {0}", smtpReceiveAgentProps.Identity);
                    Console.WriteLine("  Installed  : Yes");
                    Console.WriteLine("  Enabled    : {0}", smtpReceiveAgentProps.Enabled ? "Yes" : "No");
                    Console.WriteLine("  Priority   : {0}", smtpReceiveAgentProps.Priority);
                    Console.WriteLine("  Factory    : {0}", smtpReceiveAgentProps.AgentFactory);
                    Console.WriteLine("  Path       : {0}", smtpReceiveAgentProps.AssemblyPath);
                }
                else
                {
                    Console.WriteLine("  The ORF SMTP Receive Agent for Exchange 2007/2010 is NOT installed.");
                }

                // The blank line separates the two agent sections.
                Console.WriteLine("");
                Console.WriteLine("ORF Routing Agent");
                Console.WriteLine("=================");

                if (routingAgentProps.Installed)
                {
                    Console.WriteLine("  Identity   : {0}", routingAgentProps.Identity);
                    Console.WriteLine("  Installed  : Yes");
                    Console.WriteLine("  Enabled    : {0}", routingAgentProps.Enabled ? "Yes" : "No");
                    Console.WriteLine("  Priority   : {0}", routingAgentProps.Priority);
                    Console.WriteLine("  Factory    : {0}", routingAgentProps.AgentFactory);
                    Console.WriteLine("  Path       : {0}", routingAgentProps.AssemblyPath);
                }
                else
                {
                    Console.WriteLine("  The ORF Routing Agent for Exchange 2007/2010 is NOT installed.");
                }
            }
        }

        /// <summary>
        /// Display the status of the ORF Transport Agent.
        /// </summary>
        /// <param name="outputForORF">True if the program output should be in a format that ORF understands.</param>
        private ToolExitCodes DoStatus(bool outputForORF)
        {
            string errorMessage = "";

            try
            {
                using (AgentApplication agentApplication = new AgentApplication())
                {
                    agentApplication.Initialize();
                    try
                    {
                        ORFAgentProperties smtpReceiveAgentProps;
                        ORFAgentProperties routingAgentProps;

                        // Status is written only when the query returns true; a false result
                        // prints nothing here and leaves reporting to the errorMessage check
                        // below.
                        if (agentApplication.GetORFAgentStatus(out smtpReceiveAgentProps, out routingAgentProps, out errorMessage))
                        {
                            this.WriteORFAgentStatus(smtpReceiveAgentProps, routingAgentProps, outputForORF);
                        }
                    }
                    finally
                    {
                        // Runs whether the query succeeds, fails or throws, so the application
                        // object is always uninitialized once Initialize has returned.
                        agentApplication.Uninitialize();
                    }
                }
            }
            catch (Exception ex)
            {
                // Replaces any message from the query with the exception details.
                errorMessage = string.Format(
                    "Unexpected error while getting the status of the ORF Transport agents.\r\n" +
                    "Type: {0}\r\nMessage: \"{1}\".\r\nStack trace:\r\n{2}",
                    ex.GetType().Name,
                    ex.Message,
                    ex.StackTrace);
            }

            if (errorMessage != string.Empty)
            {
                this.LogError(errorMessage, outputForORF);
            }

            return (errorMessage == string.Empty) ? ToolExitCodes.Ok : ToolExitCodes.Error;
        }
        
        /// <summary>
        /// Displays the path of the Replay Directory.
        /// </summary>
        /// <param name="outputForORF">True if the program output should be in a format that ORF understands.</param>
        private ToolExitCodes DoGetReplayDirectoryPath(bool outputForORF)
        {
            string errorMessage = string.Empty;

            try
            {
                using (AgentApplication agentApplication = new AgentApplication())
                {
                    agentApplication.Initialize();
                    try
                    {
                        string replayDirectoryPath;

                        // The path is printed only when the call returns true; any error text is
                        // logged below.
                        if (agentApplication.GetReplayDirectoryPath(out replayDirectoryPath, out errorMessage))
                        {
                            if (outputForORF)
                            {
                                // In ORF mode the path is sent as Base64 of its UTF-8 bytes, so
                                // non-ASCII characters and spaces survive as one line.
                                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(replayDirectoryPath);
                                Console.WriteLine(Convert.ToBase64String(bytes));
	                        }
	                        else
	                        {
		                        Console.WriteLine("Replay Directory path: " + replayDirectoryPath);
	                        }
                        }
                    }
                    finally
                    {
                        // Runs whether the lookup returns or throws.
                        agentApplication.Uninitialize();
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = string.Format(
                    "Unexpected error while getting the Replay Directory path.\r\n" +
                    "Type: {0}\r\nMessage: \"{1}\".\r\nStack trace:\r\n{2}",
                    ex.GetType().Name,
                    ex.Message,
                    ex.StackTrace);
            }

            // Same rule as the other actions: a non-empty message is logged and means exit code
            // 255.
            if (errorMessage != string.Empty)
            {
                this.LogError(errorMessage, outputForORF);
            }

            return (errorMessage == string.Empty) ? ToolExitCodes.Ok : ToolExitCodes.Error;
        }
        
        /// <summary>
        /// Console application execution begins here.
        /// </summary>
        /// <param name="args">Arguments specified in the command line.</param>
        private static void Main(string[] args)
        {
            // Set to Ok up front, so paths that never assign it, such as the Help action, end with
            // exit code 0.
            Environment.ExitCode = (int)ToolExitCodes.Ok;
            try
            {
                Program program = new Program();
                Parameters parameters = new Parameters();
                string errorMessage;

                // Parse the tool's command line parameters.
                if (ParameterParser.Parse(args, parameters, out errorMessage))
                {
                    // Invoke the code that implements the actions that the tool should perform.
                    switch (parameters.Actions)
                    {
                        // The help action leaves the exit code at 0.
                        case ToolActions.Help:
                            program.DisplayHelp();
                            break;
                        case ToolActions.Install:
                            // Each action method returns its own exit code; the parsed ORF switch
                            // decides its output format.
                            Environment.ExitCode = (int)program.DoInstall(parameters.OutputForORF);
                            break;
                        case ToolActions.Uninstall:
                            Environment.ExitCode = (int)program.DoUninstall(parameters.OutputForORF);
                            break;
                        case ToolActions.Status:
                            Environment.ExitCode = (int)program.DoStatus(parameters.OutputForORF);
                            break;
                        case ToolActions.GetReplayDirectoryPath:
                            Environment.ExitCode = (int)program.DoGetReplayDirectoryPath(parameters.OutputForORF);
                            break;
                    }
                }
                else
                {
                    // Error in usage, parameter missing, etc. Display help page with error message.
                    program.DisplayHelp(errorMessage);
                    // A parse failure prints the help page with the error and exits with 255. This
                    // output is plain text even if the ORF switch was given, because LogError is
                    // not used on this path.
                    Environment.ExitCode = (int)ToolExitCodes.Error;
                }
            }
            catch (Exception ex)
            {
                // Last-resort handler for exceptions thrown outside the action methods' own catch
                // blocks, such as from parsing or DisplayHelp; it always writes plain text,
                // whatever the ORF switch says.
                Console.WriteLine(string.Format("ERROR: Type {0}, message: {1}\r\n{2}", ex.GetType().Name, ex.Message, ex.StackTrace));
                Environment.ExitCode = (int)ToolExitCodes.Error;
            }
        }
    }
}
