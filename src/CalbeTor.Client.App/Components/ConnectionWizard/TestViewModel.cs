/*
 * Opens the connection wizard as an inline dialog, starting with no existing connection, and, when
 * it closes with true, asks the chosen page for its connection string.
 */
using CalbeTor.Client.App.ViewModels;
using System.Threading.Tasks;

namespace CalbeTor.Client.App.Components.ConnectionWizard
{
    public class TestViewModel : BaseViewModel
    {
        public DelegateCommand CmdTest { get; }
        public TestViewModel()
        {
            this.CmdTest = new DelegateCommand(async p => await OnCmdTest());
        }

        async Task OnCmdTest()
        {
            var connection = new SelectConnection("");
            if((bool)await this.ShowInlineDialog(new WizardViewModel(connection)))
            {
                connection.SelectedConnection.GetConnectionString();   
            }
        }
    }
}
