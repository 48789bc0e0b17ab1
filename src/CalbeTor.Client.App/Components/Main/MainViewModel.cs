/*
 * A shell view model that owns the navigation menu and the view currently displayed. Selecting a
 * menu item shows that item's view model and closes the menu, and ShowView<T>() can also create a
 * view through the factory. Messages from ISnackNotifier are queued into a SnackbarMessageQueue,
 * with an action button when the message carries an action. The constructor shows the first menu
 * item's view, Overview.
 */
using CalbeTor.Client.App.ViewModels;
using CalbeTor.Client.App.Components.Packages;
using CalbeTor.Client.App.Components.Overview;
using CalbeTor.Client.App.Domain;
using System.Reflection;
using MaterialDesignThemes.Wpf;
using System;

namespace CalbeTor.Client.App.Components.Main
{
	public class MainViewModel : BaseViewModel, IViewService
	{
		public const string RootDlgID = "RootDlg";

		private IObjectFactory _vmFactory;
		private bool _isMainMenuOpen;
		private IViewModel _currentView;

		public SelectableCollection<MainMenuItem> MenuCollection { get; }
		public DelegateCommand CmdOpenMainMenu { get; }
		public bool IsMainMenuOpened
		{
			get { return _isMainMenuOpen; }
			set { SetValue(ref _isMainMenuOpen, value); }
		}

		public IViewModel CurrentView
		{
			get { return _currentView; }
			set { SetValue(ref _currentView, value); }
		}

		public string Version { get; }

		public SnackbarMessageQueue MessageQueue { get; private set; }

		public MainViewModel(IObjectFactory factory)
		{
			_vmFactory = factory;
			CmdOpenMainMenu = new DelegateCommand(x => { IsMainMenuOpened = !IsMainMenuOpened; });

			MenuCollection = new SelectableCollection<MainMenuItem>(OnSelectedMenuItemChanged);
			MenuCollection.Items.Add(new MainMenuItem("Overview", new OverviewTabViewModel(factory)));
			MenuCollection.Items.Add(new MainMenuItem("Packages", new PackagesTabCtrlViewModel(factory)));
			Version = "Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

			MessageQueue = new SnackbarMessageQueue();

			var notifier = factory.Create<ISnackNotifier>();
			notifier.Messages.Subscribe(x =>
			{
				if(x.Action != null)
				{
					// The action's Header becomes the button label, and GetAction supplies the
					// handler the button runs.
					MessageQueue.Enqueue(x, x.Action.Header, x.Action.GetAction());
					return;
				}
				MessageQueue.Enqueue(x);
			});
			this.ShowView(MenuCollection.Items[0].ViewModel);
		}


		private void OnSelectedMenuItemChanged()
		{
			if (MenuCollection.SelectedItem == null) return;
			// Skips re-showing a view that is already current, for example when Overview is
			// selected right after start-up, since the constructor already shows it.
			if (MenuCollection.SelectedItem.ViewModel == this.CurrentView) return;
			this.ShowView(MenuCollection.SelectedItem.ViewModel);
			this.IsMainMenuOpened = false;
		}


		public void ShowView<T>() where T : class, IViewModel
		{
			var instance = _vmFactory.Create<T>();
			this.ShowView<T>(instance);
		}

		public void ShowView<T>(T instance) where T : class, IViewModel
		{
			if (instance == null) throw new ArgumentException(nameof(instance));
			this.CurrentView = instance;
		}
	}
}
