using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;

namespace Rensator.ORF.AgentInstaller
{
   /// <summary>
   /// Represents an error raised by the agent installer.
   /// </summary>
   public class AgentInstallerError : Exception
   {
      /// <summary>
      /// Carries only a message, with no inner exception.
      /// </summary>
      public AgentInstallerError(string message) : base(message) { }
   }

   /// <summary>
   /// Represents an error when invoking a Management Shell command.
   /// </summary>
   public class PowerShellInvokeError : Exception
   {
      private string message = string.Empty;
      private string command = string.Empty;
      private List<PSObject> errors = new List<PSObject>();

      /// <summary>
      /// Standard error message.
      /// </summary>
      public override string Message
      {
         get { return message; }
      }

      /// <summary>
      /// Name of the command whose execution resulted in an error.
      /// </summary>
      public string Command
      {
         get { return command; }
      }

      /// <summary>
      /// Actual error records.
      /// </summary>
      public List<PSObject> Errors
      {
         get { return errors; }
      }


      /// <summary>
      /// Copies the error records, then builds a message with one "Error:" line per record. The
      /// trailing CR/LF is trimmed so callers can add their own line end. An empty list yields just
      /// the command line. Each element of the list is cast to PSObject, so any other element type
      /// throws InvalidCastException.
      /// </summary>
      public PowerShellInvokeError(string command, IList errors)
      {
         this.command = command;
         foreach (PSObject psObj in errors)
         {
            this.errors.Add(psObj);
         }

         message = string.Format("Error executing PowerShell command.\r\nCommand: {0}.\r\n", command);

         foreach (PSObject psObj in errors)
         {
            message += string.Format("Error: {0}\r\n", psObj.ToString());
         }

         message = message.TrimEnd(new char[] { '\r', '\n' });
      }
   }
}
