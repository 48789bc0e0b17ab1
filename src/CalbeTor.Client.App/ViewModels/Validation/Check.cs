using System.Net;

namespace CalbeTor.Client.App.ViewModels.Validation
{
    /// <summary>
    /// The value checks the connection pages validate with.
    /// </summary>
    public static class Check
    {
        public static bool IsNumeric(string value) => int.TryParse(value, out _);

        public static bool IsInRange(int value, int min, int max) => value >= min && value <= max;

        public static bool IsIPAddress(string value) => IPAddress.TryParse(value, out _);
    }
}
