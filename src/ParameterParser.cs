/*
 * Turns the command line into a Parameters object made of an optional output switch and one action
 * switch. Each switch is written as -name, --name or /name in any letter case, with a long and a
 * short form. The output switch may be the first or the second argument. The action is read from
 * the first argument that is not that switch, and later arguments are ignored. An empty command
 * line means Help, while an action argument that matches no pattern gives an error message and a
 * false result.
 */
using System.Text.RegularExpressions;

namespace Rensator.ORF.AgentInstaller
{
    /// <summary>
    /// Parses the tool's command line parameters.
    /// </summary>
    internal sealed class ParameterParser
    {
        /// <summary>
        /// Parse the tool's command line arguments.
        /// </summary>
        /// <param name="args">Collection of parameters passed to the tool.</param>
        /// <param name="parameters">Receives the parsed parameters.</param>
        /// <param name="errorMessage">If parameters couldn't be parsed correctly, contains an error message.</param>
        /// <returns>If all the required parameters were present and valid, true. Otherwise, false.</returns>
        public static bool Parse(string[] args, Parameters parameters, out string errorMessage)
        {
            errorMessage = string.Empty;
            bool actionIsSet = false;

            // Reset first, so a Parameters object reused across calls does not keep the switch
            // from an earlier parse.
            parameters.OutputForORF = false;
            if (args.Length == 0)
            {
                // With no arguments at all, the help page is the action and parsing succeeds.
                parameters.Actions = ToolActions.Help;
                return true;
            }

            int offset = 0;

            // For example, 'tool /o --install' matches here, so offset becomes 1 and args[1] is
            // read as the action. 'tool -i -o' instead falls to the else branch, which finds the
            // switch in second place and leaves offset at 0.
            if (Regex.IsMatch(args[0], "^((--?)|/)(outputORF|o)$", RegexOptions.IgnoreCase))
            {
                parameters.OutputForORF = true;
                offset = 1;
            }
            else if (args.Length >= 2)
            {
                parameters.OutputForORF = Regex.IsMatch(args[1], "^((--?)|/)(outputORF|o)$", RegexOptions.IgnoreCase);
            }

            // Reached only when the sole argument is the output switch, e.g. 'tool -o', which
            // leaves no action to read.
            if (offset >= args.Length)
            {
                errorMessage = "Missing or invalid parameters.";
                return false;
            }

            // The patterns are anchored and their names differ, so at most one action matches a
            // given argument: '/h' and '--help' match, but '-helpme' does not.
            if (Regex.IsMatch(args[offset], "^((--?)|/)(help|h)$", RegexOptions.IgnoreCase))
            {
                actionIsSet = true;
                parameters.Actions = ToolActions.Help;
            }

            if (Regex.IsMatch(args[offset], "^((--?)|/)(install|i)$", RegexOptions.IgnoreCase))
            {
                actionIsSet = true;
                parameters.Actions = ToolActions.Install;
            }

            if (Regex.IsMatch(args[offset], "^((--?)|/)(uninstall|u)$", RegexOptions.IgnoreCase))
            {
                actionIsSet = true;
                parameters.Actions = ToolActions.Uninstall;
            }

            if (Regex.IsMatch(args[offset], "^((--?)|/)(status|s)$", RegexOptions.IgnoreCase))
            {
                actionIsSet = true;
                parameters.Actions = ToolActions.Status;
            }
            
            if (Regex.IsMatch(args[offset], "^((--?)|/)(getreplaydirectory|gr)$", RegexOptions.IgnoreCase))
            {
                actionIsSet = true;
                parameters.Actions = ToolActions.GetReplayDirectoryPath;
            }

            // Only the action argument decides success; an unknown word such as '-x' sets the
            // error, while extra trailing arguments do not.
            if (!actionIsSet)
            {
                errorMessage = "Missing or invalid parameters.";
            }

            // On failure, Actions keeps whatever value it had before, and the caller shows the
            // help page with this message.
            return (errorMessage.Length == 0);
        }
    }
}
