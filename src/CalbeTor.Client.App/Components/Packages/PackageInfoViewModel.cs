/*
 * Wraps a package description for display. The constructor sorts the version list newest first,
 * preselects the newest version, and decodes the package image on a background thread. The image
 * property raises a change notification once decoding finishes.
 */
using CalbeTor.Client.App.Components.Shared;
using CalbeTor.Client.App.Properties;
using CalbeTor.Client.App.ViewModels;
using CalbeTor.Domain;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace CalbeTor.Client.App.Components.Packages
{
    public class PackageInfoViewModel : BaseViewModel
    {
        private PackageInformation _package;
        private BitmapImage _image;
        private string _selectedVersion;

        public string ID { get { return _package.PackageID; } }

        public string Name {  get { return _package.DisplayName; } }

        public string Description { get { return _package.Description; } }

        public string[] Versions { get { return _package.Versions; } }

        public string SelectedVersion
        {
            get
            {
                return _selectedVersion;
            }
            set
            {
                SetValue(ref _selectedVersion, value);
            }
        }

        public BitmapImage Image {  get { return _image; } }

        public DelegateCommand CmdInstall { get; }

        public PackageInfoViewModel(PackageInformation package)
        {
            _package = package;

            // Normalize versions, latest version is first
            _package.Versions = _package.Versions
                .Select(x => Package.SemVersion.Parse(x, false))
                .OrderByDescending(x => x)
                .Select(x => x.ToString())
                .ToArray();

            // The versions are parsed non-strictly and then re-serialized, so the displayed
            // strings use the parser's formatting and may differ from the originals.
            Notify(nameof(Versions));

            // Selects the newest version, or null when the list is empty.
            SelectedVersion = _package.Versions.FirstOrDefault();

            // The context is captured on the constructing thread because the Task.Run body runs on
            // a pool thread.
            var syncContext = SynchronizationContext.Current;
            Task.Run(() =>
            {
                // The helper freezes the bitmap, which lets a view on another thread use it. With
                // no captured context, no notification is sent and a binding keeps its old null
                // image.
                _image = ImageHelper.CreateBitmapImage(_package.Image);
                if (syncContext != null)
                    syncContext.Post(_ => Notify(nameof(Image)), null);
            });
        }
    }
}
