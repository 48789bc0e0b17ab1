/*
 * Wizard page that edits an IVLS connection string through a builder held in a field; every bound
 * property reads and writes that builder, so GetConnectionString reflects all edits. SetConnection
 * swaps in a builder parsed from an existing string. Rules registered in the constructor back the
 * IDataErrorInfo members, and AllowNext lets the wizard finish only when none fail.
 */
using CalbeTor.Client.App.ViewModels;
using CalbeTor.Client.App.ViewModels.Validation;
using CalbeTor.Connections.Lorberex;
using System.ComponentModel;

namespace CalbeTor.Client.App.Components.ConnectionWizard
{
    public class IVLSConnectionPage : ConnectionPage, IDataErrorInfo
    {
        SimpleValidationStore<IVLSConnectionPage> _validator;

        internal override string Header => "IVLS Connection";
        internal override string Description => "Configure the connection for the LORBEREX VetLab Station";
        public override string Interface => _builder.Interface;

        /// <summary>
        /// SetConnection replaces this builder wholesale, so no property caches its values; they
        /// all read through this field.
        /// </summary>
        IVLSConnectionStringBuilder _builder = new IVLSConnectionStringBuilder();

        /// <summary>
        /// Directory where IVLS will write it's response files
        /// </summary>
        public string FileDir { 
            get => _builder.FileDirectory; 
            set { _builder.FileDirectory = value; Notify(nameof(FileDir)); } 
        }
        
        /// <summary>
        /// Configure the ivls instrument profile. *MUST* be between 01-10 shown in IVLS "About IVLS-CalbeTorManger" 
        /// </summary>
        public string SoftwareID => _builder.SoftwareID;

        public int ServerPort { 
            get => _builder.ServerPort;
            set { _builder.ServerPort = value; Notify(nameof(ServerPort)); } 
        }

        public bool UseHailingServer { 
            get => _builder.UsingHailingServer;
            set => _builder.UsingHailingServer = value; 
        }

        public int HailingInterval { 
            get => _builder.HailingInterval;
            set => _builder.HailingInterval = value; 
        }

        public DelegateCommand CmdBrowse { get; }

        public IVLSConnectionPage()
        {
            this.CmdBrowse = new DelegateCommand(p => OnCmdBrowse());

            _validator = new SimpleValidationStore<IVLSConnectionPage>();
            // Each rule pairs a property with a message and a check over its current value; a
            // ServerPort of 0 or 70000 fails the range check, while 8080 passes.
            _validator.AddRule(x => x.FileDir, "You must enter a valid directory", () => !string.IsNullOrEmpty(this.FileDir));
            _validator.AddRule(x => x.ServerPort, "ServerPort must be a value between 1 and 65535", () => Check.IsInRange(this.ServerPort, 1, 65535));
        }

        void OnCmdBrowse()
        {
            // The dialog opens at the current directory, and FileDir changes only on OK, so
            // cancelling keeps the old path.
            var browser = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = this.FileDir };
            if(browser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.FileDir = browser.SelectedPath;
            }
        }

        internal override string GetConnectionString()
        {
            return _builder.Build();
        }

        internal override void SetConnection(string connection)
        {
            _builder = new IVLSConnectionStringBuilder(connection);
        }

        #region error handling

        public string Error => _validator.FirstError();

        /// <summary>
        /// Looks up messages for the named property from the rules added in the constructor;
        /// bindings call this once per property.
        /// </summary>
        public string this[string columnName] => _validator.Validate(columnName);

        public override bool AllowNext()
        {
            return !_validator.HasErrors();
        }

        #endregion
    }
}
