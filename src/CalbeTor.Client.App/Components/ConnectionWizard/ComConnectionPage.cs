using System.ComponentModel;
using System.IO.Ports;
using CalbeTor.Client.App.Components.Shared;
using CalbeTor.Connections.RS232;
using CalbeTor.Client.App.ViewModels.Validation;

namespace CalbeTor.Client.App.Components.ConnectionWizard
{
	public class ComConnectionPage : ConnectionPage, IDataErrorInfo
	{
		SimpleValidationStore<ComConnectionPage> _validator;
		private RS232ConnectionStringBuilder _builder = new RS232ConnectionStringBuilder();

		public ComConnectionPage() : base ()
		{
			_validator = new SimpleValidationStore<ComConnectionPage>();
			// The rule lambda reads the _builder field each time it is evaluated, not when the
			// rule is registered. It therefore checks the builder that SetConnection swaps in
			// later.
			_validator.AddRule(x => x.SelectedPort, "You must select a port",() => { return !string.IsNullOrEmpty(_builder.PortName); });
		}	   
		public override string Interface { get { return _builder.Interface; } }
		internal override string Header { get { return "COM Connection"; } }
		internal override string Description { get { return "Configure the COM port settings"; } }
		public string SelectedPort
		{
			get { return _builder.PortName; }
			set { _builder.PortName = value; Notify(nameof(SelectedPort)); }
		}
		public int SelectedBaudRate
		{
			get { return _builder.BaudRate; }
			set { _builder.BaudRate = value; Notify(nameof(SelectedBaudRate)); }
		}
		public StopBits SelectedStopBits
		{
			get { return _builder.StopBits; }
			set { _builder.StopBits = value; Notify(nameof(SelectedStopBits)); }
		}
		public int SelectedDataBits
		{
			get { return _builder.DataBits; }
			set { _builder.DataBits = value; Notify(nameof(SelectedDataBits)); }
		}
		public Parity SelectedParity
		{
			get { return _builder.Parity; }
			set { _builder.Parity = value; Notify(nameof(SelectedParity)); }
		}
		public Handshake SelectedHandshake
		{
			get { return _builder.Handshake; }
			set { _builder.Handshake = value; Notify(nameof(SelectedHandshake)); }
		}
		public bool UseDTR
		{
			get { return _builder.DTR; }
			set { _builder.DTR = value; Notify(nameof(UseDTR)); }
		}
		public bool UseRTS
		{
			get { return _builder.RTS; }
			set { _builder.RTS = value; Notify(nameof(UseRTS)); }
		}
		public string Error
		{
			get { return _validator.FirstError(); }
		}
		public string this[string columnName] { get { return _validator.Validate(columnName); } }

		internal override string GetConnectionString()
		{
			// The string is built from the builder's values at call time, so it includes every
			// property edit made so far.
			return _builder.Build();
		}

		internal override void SetConnection(string connection)
		{
			_builder = new RS232ConnectionStringBuilder(connection);
		}

		public override bool AllowNext()
		{
			return !_validator.HasErrors();
		}
	}
}
