using CalbeTor.Client.App.ViewModels;

namespace CalbeTor.Client.App.Components.ConnectionWizard
{
    /// <summary>
    /// Base for wizard steps.
    /// </summary>
    public abstract class WizardPage : BaseViewModel
    {
        /// <summary>
        /// Determines if the NEXT action should be disabled
        /// </summary>
        public virtual bool AllowNext() => true;

        /// <summary>
        /// Determines if the PREV action should be disabled
        /// </summary>
        public virtual bool AllowPrev() => true;

        internal virtual string NextButtonCaption() => "Next";

        /// <summary>
        /// Returning null means this is the last page, and Next finishes the wizard.
        /// </summary>
        internal virtual WizardPage GetNext() => null;

        internal abstract string Header { get; }
        internal abstract string Description { get; }

        /// <summary>
        /// The page that Back returns to.
        /// </summary>
        public WizardPage Prev { get; set; }
    }
}
