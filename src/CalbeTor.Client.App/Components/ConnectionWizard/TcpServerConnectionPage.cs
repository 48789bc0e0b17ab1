/*
 * Wizard page for a TCP server connection, editing an IP address and port through a builder that
 * SetConnection replaces. Port is held as text beside the builder's integer so invalid input
 * survives for validation; SetConnection rewrites that text from the parsed port.
 */
using CalbeTor.Client.App.ViewModels.Validation;
using CalbeTor.Connections.TCP;
using System.ComponentModel;

namespace CalbeTor.Client.App.Components.ConnectionWizard
{
    public class TcpServerConnectionPage : ConnectionPage, IDataErrorInfo
    {
        readonly SimpleValidationStore<TcpServerConnectionPage> _validator;
        TcpServerConnectionStringBuilder _builder = new TcpServerConnectionStringBuilder();

        string _port;

        public override string Interface => _builder.Interface;

        public string IPAddress {
            get => _builder.IPAddress;
            set { _builder.IPAddress = value; Notify(nameof(IPAddress));} 
        }

        public string Port
        {
            get => _port;
            // Only text that parses as an integer reaches the builder; otherwise the last good
            // port stays.
            set { _port = value; if (int.TryParse(_port,out int port)) _builder.Port = port; }
        }

        public TcpServerConnectionPage()
        {
            _validator = new SimpleValidationStore<TcpServerConnectionPage>();
            // An empty value fails this presence rule; the address format is a separate rule on
            // the same property.
            _validator.AddRule(x => x.IPAddress, "You must enter an IP address", () => !string.IsNullOrEmpty(this.IPAddress));
            _validator.AddRule(x => x.IPAddress, "Value is not a valid IP Address", () => Check.IsIPAddress(this.IPAddress));
            _validator.AddRule(x => x.Port, "Must be a numeric value", () => Check.IsNumeric(this.Port));
            // Runs on the parsed port, so text like "0" is numeric yet fails the 1–65535 range.
            _validator.AddRule(x => x.Port, "Port must be a value between 1 and 65535", () => Check.IsInRange(_builder.Port, 1, 65535));
        }

        internal override string GetConnectionString()
        {
            return _builder.Build();
        }

        internal override void SetConnection(string connection)
        {
            _builder = new TcpServerConnectionStringBuilder(connection);
            _port = _builder.Port.ToString();
        }

        #region validation
        public string Error => _validator.FirstError();
        public string this[string columnName] => _validator.Validate(columnName);
        public override bool AllowNext()
        {
            return !_validator.HasErrors();
        }
        #endregion
    }
}
