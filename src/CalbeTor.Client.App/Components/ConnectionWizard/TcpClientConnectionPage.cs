/*
 * Wizard page for a TCP client connection: Host writes straight to the builder, while Port is kept
 * as raw text so non-numeric input can be shown and flagged. GetConnectionString builds from the
 * builder; SetConnection replaces it and resyncs the text.
 */
using CalbeTor.Client.App.ViewModels.Validation;
using CalbeTor.Connections.TCP;
using System.ComponentModel;

namespace CalbeTor.Client.App.Components.ConnectionWizard
{
    public class TcpClientConnectionPage : ConnectionPage, IDataErrorInfo
    {
        readonly SimpleValidationStore<TcpClientConnectionPage> _validator;
        TcpConnectionStringBuilder _builder = new TcpConnectionStringBuilder();
        
        string _port;

        public override string Interface => _builder.Interface;
        internal override string Description => "Configure TCP connection to a remote host";

        public string Host { 
            get => _builder.Host; 
            set {  _builder.Host = value; Notify(nameof(Host));} 
        }

        public string Port
        {
            get => _port;
            // Text that fails to parse leaves the builder's port unchanged: typing "abc" over 4001
            // keeps 4001, and only the numeric rule reports an error.
            set { _port = value; if (int.TryParse(_port, out int port)) _builder.Port = port;Notify(nameof(Port)); }
        }

        
        public TcpClientConnectionPage()
        {
            _validator = new SimpleValidationStore<TcpClientConnectionPage>();
            _validator.AddRule(x => x.Host, "You must enter a hostname or IP address", () => !string.IsNullOrEmpty(this.Host));
            _validator.AddRule(x => x.Port, "Must be a numeric value", () => Check.IsNumeric(this.Port));
            // Checks the parsed value, so "70000" passes the numeric rule but fails here.
            _validator.AddRule(x => x.Port, "Port must be a value between 1 and 65535", () => Check.IsInRange(_builder.Port, 1, 65535));

            // A new builder's port below 1 is replaced by 4001, and the text field is seeded to
            // match.
            if (_builder.Port < 1)
            {
                _builder.Port = 4001;
            }

            _port = _builder.Port.ToString();
        }

        internal override string GetConnectionString()
        {
            return _builder.Build();
        }

        internal override void SetConnection(string connection)
        {
            _builder = new TcpConnectionStringBuilder(connection);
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
