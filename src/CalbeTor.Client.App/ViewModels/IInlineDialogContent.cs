/*
 * Gives dialog content the callback that closes its dialog with a result.
 */
using System;

namespace CalbeTor.Client.App.ViewModels
{
    public interface IInlineDialogContent
    {
        void OnDialogOpened(Action<object> closeHandle);
    }
}
