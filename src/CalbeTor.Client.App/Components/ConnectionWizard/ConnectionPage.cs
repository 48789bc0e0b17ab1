/*
 * Base for wizard pages editing one connection type: each names its interface, loads and builds a
 * connection string, and captions Next as Finish.
 */
namespace CalbeTor.Client.App.Components.ConnectionWizard
{
    public abstract class ConnectionPage : WizardPage
    {
        public abstract string Interface { get; }

        internal abstract string GetConnectionString();

        internal abstract void SetConnection(string connection);

        internal override string Header => "Connection Type";

        internal override string Description => "Description";

        internal override string NextButtonCaption()
        {
            return "Finish";
        }
    }
}
