using System;
using System.Windows;

namespace CalbeTor.Client.App
{
    public static class Program
    {
        /// <summary>
        /// WPF needs its UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            // The bootstrapper runs before the message loop starts; app.Run blocks until the
            // application shuts down.
            new Bootstrapper(app).Run();
            app.Run();
        }
    }
}
