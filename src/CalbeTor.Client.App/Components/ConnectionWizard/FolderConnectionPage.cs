/*
 * A wizard page that configures polling of a directory. BaseDir and SearchPattern pass straight
 * through to a DirectoryPollConnectionBuilder. IntervalSec and MaxFiles keep the raw text the user
 * typed and copy it into the builder only when it parses as an int. The validation rules check the
 * builder's parsed values rather than that text, and AllowNext is true only when no rule fails.
 * CmdBrowse opens a folder picker seeded with the current BaseDir, and SetConnection rebuilds the
 * builder from a saved string.
 */
using CalbeTor.Client.App.ViewModels;
using CalbeTor.Client.App.ViewModels.Validation;
using CalbeTor.Connections.Directory;
using System.ComponentModel;
using System.Windows.Forms;

namespace CalbeTor.Client.App.Components.ConnectionWizard
{
	public class FolderConnectionPage : ConnectionPage, IDataErrorInfo
	{
		private readonly SimpleValidationStore<FolderConnectionPage> _validator;
		private DirectoryPollConnectionBuilder _builder = new DirectoryPollConnectionBuilder();
		private string _maxFiles;
		private string _interval;

		public string BaseDir { get { return _builder.BaseDir; } set { _builder.BaseDir = value; Notify(nameof(BaseDir)); } }
		public string IntervalSec
		{
			get { return _interval; }
			set
			{
				_interval = value;
				// Text that does not parse leaves PollIntervalSec at its previous value. For
				// example, typing "5x" after "5" keeps 5 in the builder while the field shows
				// "5x".
				if (int.TryParse(value, out int c))
				{
					_builder.PollIntervalSec = c;
				}
			}
		}
		public string SearchPattern { get { return _builder.SearchPattern; } set { _builder.SearchPattern = value; Notify(nameof(SearchPattern)); } }
		public string MaxFiles
		{
			get { return _maxFiles; }
			set
			{
				_maxFiles = value;
				if (int.TryParse(_maxFiles, out int c))
				{
					_builder.MaxFileCount = c;
				}
			}
		}

		public DelegateCommand CmdBrowse { get; }

		public FolderConnectionPage() : base()
		{
			_validator = new SimpleValidationStore<FolderConnectionPage>();
			_validator.AddRule(x => x.BaseDir, "You must enter a valid directory", () => { return !string.IsNullOrEmpty(BaseDir); });
			_validator.AddRule(x => x.SearchPattern, "Enter a valid pattern (*.*, *.txt, file.txt)", () => { return !string.IsNullOrEmpty(SearchPattern); });
			_validator.AddRule(x => x.IntervalSec, "Interval must have a value larger than 0", () => { return this._builder.PollIntervalSec > 0; });
			// MaxFiles has two rules: Check.IsNumeric tests the typed text, and the next rule
			// tests the last parsed count, which accepts zero.
			_validator.AddRule(x => x.MaxFiles, "Must be a number", () => { return Check.IsNumeric(MaxFiles); });
			_validator.AddRule(x => x.MaxFiles, "Must be positive", () => { return this._builder.MaxFileCount >= 0; });
			CmdBrowse = new DelegateCommand(p => { OnCmdBrowse(); });
		}

		public override string Interface { get { return _builder.Interface; } }

		public string Error { get { return _validator.FirstError(); } }
		public string this[string columnName] { get { return _validator.Validate(columnName); } }

		internal override string Description
		{
			get
			{
				return "Configure a folder that will be checked for files at a given interval";
			}
		}

		internal override string GetConnectionString()
		{
			return _builder.Build();
		}

		internal override void SetConnection(string connection)
		{
			_builder = new DirectoryPollConnectionBuilder(connection);
			// The backing fields are set directly, so the text fields take the loaded values
			// without going through the parsing setters.
			this._maxFiles = _builder.MaxFileCount.ToString();
			this._interval = _builder.PollIntervalSec.ToString();
		}

		public override bool AllowNext()
		{
			return !_validator.HasErrors();
		}

		private void OnCmdBrowse()
		{
			FolderBrowserDialog dlg = new FolderBrowserDialog() { SelectedPath = BaseDir };
			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				BaseDir = dlg.SelectedPath;
			}
		}
	}
}
