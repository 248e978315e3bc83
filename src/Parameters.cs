namespace Rensator.ORF.AgentInstaller
{
    /// <summary>
    /// Tool command line parameters.
    /// </summary>
    internal sealed class Parameters
    {
        /// <summary>
        /// Help is the default action, so a Parameters object that has not been changed by the
        /// parser leads to the help page.
        /// </summary>
        private ToolActions actions = ToolActions.Help;
        private bool outputForORF;

        /// <summary>
        /// Tool actions.
        /// </summary>
        public ToolActions Actions
        {
            get { return this.actions; }
            set { this.actions = value; }
        }

        /// <summary>
        /// True if the program output should be in a format that ORF can understand.
        /// </summary>
        public bool OutputForORF
        {
            get { return this.outputForORF; }
            set { this.outputForORF = value; }
        }
    }
}
