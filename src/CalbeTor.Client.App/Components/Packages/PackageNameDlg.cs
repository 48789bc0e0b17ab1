/*
 * An inline dialog that asks for a package instance name. The dialog host passes in a close
 * callback through OnDialogOpened. OK closes the dialog with true and is enabled only while
 * validation reports no errors; Cancel closes it with false.
 */
using System;
using System.Windows;
using CalbeTor.Client.App.ViewModels;
using System.Text.RegularExpressions;
using CalbeTor.Client.App.ViewModels.Validation;

namespace CalbeTor.Client.App.Components.Packages
{
	public class PackageNameDlg : BaseValidationViewModel<PackageNameDlg>, IInlineDialogContent
	{
		private string _packageName;
		private Action<object> _dlgCloseHandle;

		public string InstanceName
		{
			get { return _packageName; }
			set { SetValue(ref _packageName, value); }
		}

		public string Caption { get; set; }
		public DelegateCommand CmdOK { get; }
		public DelegateCommand CmdCancel { get; }


		public PackageNameDlg()
		{
			CmdOK = new DelegateCommand(p => { _dlgCloseHandle(true); }, p => !this.HasErrors);
			CmdCancel = new DelegateCommand(p => { _dlgCloseHandle?.Invoke(false); });
		}

		void IInlineDialogContent.OnDialogOpened(Action<object> closeHandle)
		{
			_dlgCloseHandle = closeHandle;
		}


		static PackageNameDlg()
		{
			// This rule is registered once for the type. Null or empty fails first; otherwise the
			// regex accepts any number of lower-case letters, digits, hyphens and dots, so
			// "lab-1.a" passes and "Lab" fails.
			Rules.Add(new DelegateRule<PackageNameDlg>(
				x => x.InstanceName,
				"packagename must only be lower case 1-6 a-z with or without hypens",
				x =>
				{
					if (string.IsNullOrEmpty(x.InstanceName))
						return false;
					Regex re = new Regex("^[a-z0-9\\-\\.]*$");
					return re.IsMatch(x.InstanceName);
				}
			));
		}
	}
}
