/*
 * Shows the app-wide wait cursor from construction until Dispose, which clears the override to
 * null rather than restoring any earlier one.
 */
using System;
using System.Windows.Input;

namespace CalbeTor.Client.App.ViewModels
{
   
    public class WaitingCursor :IDisposable
    {
        public WaitingCursor()
        {
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = null;
        }
    }
}
