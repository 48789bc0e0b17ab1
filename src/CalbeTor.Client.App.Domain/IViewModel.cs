namespace CalbeTor.Client.App.Domain
{
    /// <summary>
    /// Marks a view model: views are found for it by convention.
    /// </summary>
    public interface IViewModel
    {
    }
}
