/*
 * First wizard page: lists one page per connection type, each linked back to this page, and lets
 * the user pick an interface by name. Given an existing connection string, it preselects the
 * matching interface and preloads that page. GetNext hands control to the page whose Interface
 * equals the selection.
 */
using CalbeTor.Connections;
using CalbeTor.Connections.Lorberex;
using System.Linq;

namespace CalbeTor.Client.App.Components.ConnectionWizard
{
    public class SelectConnection : WizardPage
    {
        static readonly DeviceConnectionBuilder _ivlsBuilder = new IVLSConnectionStringBuilder();

        string _interface;
        ConnectionPage[] _pages;

        internal override string Header => "Connection Type";
        internal override string Description => "Select the connection to use";
        public string Interface { 
            get => _interface;
            set => SetValue(ref _interface, value); 
        }

        public ConnectionPage SelectedConnection { get; private set; }
        
        public SelectConnection(string connectionString)
        {                        
            _pages = new ConnectionPage[]{
                new ComConnectionPage { Prev = this },
                new IVLSConnectionPage { Prev = this },
                new TcpClientConnectionPage { Prev = this },
                new TcpServerConnectionPage { Prev = this },
                new FolderConnectionPage { Prev = this },
                new CustomConnectionPage { Prev = this }
            };

            if (!string.IsNullOrEmpty(connectionString))
            {
                var builder = DeviceConnectionBuilder.Parse(connectionString,_ivlsBuilder);
                this.Interface = builder.Interface;
                // If no page reports this interface, the ?. skips preloading and the string is
                // dropped.
                _pages.FirstOrDefault(x => x.Interface == this.Interface)?.SetConnection(connectionString);
            }
        }

        public override bool AllowNext() => !string.IsNullOrEmpty(Interface);
        public override bool AllowPrev() => false;

        internal override WizardPage GetNext()
        {
            // With no match this returns null, which WizardViewModel treats as finish, closing the
            // dialog with true.
            this.SelectedConnection = _pages.Where(x => x.Interface == Interface).FirstOrDefault();
            return this.SelectedConnection;
        }
    }
}
