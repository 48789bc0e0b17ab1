/*
 * A data template selector with only an empty constructor, so it keeps the base class's template
 * choice unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using CalbeTor.Client.App.Components.Packages;
using CalbeTor.Client.App.ViewModels;

namespace CalbeTor.Client.App.Components.Shared
{
    public class ComponentTemplateSelector : DataTemplateSelector
    {
        public ComponentTemplateSelector()
        {
        }
    }
}
