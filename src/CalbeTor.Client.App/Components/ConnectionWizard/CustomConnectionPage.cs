/*
 * A wizard page where the user types a raw connection string. GetConnectionString and
 * SetConnection pass ConnectionString through unchanged, and Interface is the fixed tag CUSTOM. A
 * single validation rule rejects a null or empty string and supplies the IDataErrorInfo messages.
 */
using CalbeTor.Client.App.ViewModels.Validation;
using System.ComponentModel;

namespace CalbeTor.Client.App.Components.ConnectionWizard
{
	public class CustomConnectionPage : ConnectionPage, IDataErrorInfo
	{
		private readonly SimpleValidationStore<CustomConnectionPage> _validator;

		public CustomConnectionPage () : base ()
		{
			this._validator = new SimpleValidationStore<CustomConnectionPage>();
			_validator.AddRule(x => x.ConnectionString, "You must enter a connection", () => { return !string.IsNullOrEmpty(ConnectionString); });
		}


		public override string Interface { get { return "CUSTOM"; } }
		public string ConnectionString { get; set; }

		public string Error { get { return _validator.FirstError(); } }
		public string this[string columnName] { get { return _validator.Validate(columnName); } }

		internal override string GetConnectionString()
		{
			return ConnectionString;
		}

		internal override void SetConnection(string connection)
		{
			ConnectionString = connection;
		}
	}
}
