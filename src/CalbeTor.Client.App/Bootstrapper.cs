using CalbeTor.Client.App.Components.Main;
using CalbeTor.Client.App.Domain;
using CalbeTor.Client.App.Infrastructure;
using CalbeTor.Communication.Serialization;
using CalbeTor.Domain.Infrastructure.Management;
using CalbeTor.Package;
using StructureMap;
using System.Windows;
using System.Windows.Threading;

namespace CalbeTor.Client.App
{
    /// <summary>
    /// Builds the container, registers the UI Dispatcher and object factory, then creates and shows
    /// the main window bound to the main view model.
    /// </summary>
    public class Bootstrapper
    {
        
        public Bootstrapper(Application app)
        {
        }

        public void Run()
        {
            var container = new StructureMap.Container(x => x.AddRegistry<ContainerRegistry>());

            //  This window is weird. I set the main window later in the process and the creation of that causes 
            // this temp window to be deleted. I need something in the container that references the dispatchter though. 
            // so this is the way to get that. 
            var tempWindowToGetDispatcher = new Window();

            // View models are created later through this factory, so it is handed this same
            // container.
            container.Configure(x => x.For<IObjectFactory>().Use(new ViewModelFactory(container)));

            // Registered before MainViewModel is resolved, so anything it depends on can take the
            // UI Dispatcher.
            container.Configure(x => x.For<Dispatcher>().Add(tempWindowToGetDispatcher.Dispatcher));

            // create and setup the main window.
            var view = new MainWindow();
            view.DataContext = container.GetInstance<MainViewModel>();

            tempWindowToGetDispatcher.Close();
            view.Show();

        }
    }

    public class ContainerRegistry : Registry
    {
        public ContainerRegistry()
        {
            // A singleton with IViewService forwarded to it, so both resolve to the one view model
            // the window binds.
            For<MainViewModel>().Singleton();
            Forward<MainViewModel, IViewService>();

            // This single instance is returned on every resolve; the pipe name must match the one
            // the admin server listens on.
            For<ICalbeTorService>().Use(new ObservableCalbeTorService(new PipeMgrClient("Calbetor.AdminServer")));
            For<IJsonSerializer>().Use<NewtonSerializer>();

            // The publisher and the notifier forward to one singleton broker, so published snacks
            // reach the notifier.
            For<SnackBroker>().Singleton();
            Forward<SnackBroker, ISnackPublisher>();
            Forward<SnackBroker, ISnackNotifier>();
            For<ISchedulerProvider>().Use<SchedulerProvider>();

            Scan(x => x.Convention<ViewModelConvention>());
        }
    }
}
