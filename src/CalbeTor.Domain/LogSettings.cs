/*
 * Holds a log level name and log file path as plain strings.
 */
namespace CalbeTor.Domain
{
    public class LogSettings
    {
        public string Level { get; set; }
        public string LogFile { get; set; }
    }
}
