/*
 * Logger setup helpers: WriteToIf adds a sink only when its condition holds and returns the same
 * configuration for chaining. LevelToSerilogLevel maps the settings' level text to a Serilog
 * level.
 */
using System;
using Serilog;
using Serilog.Configuration;
using CalbeTor.Domain;
using Serilog.Events;

namespace CalbeTor.Client.Svc
{
    public static class Extensions
    {
        public static LoggerConfiguration WriteToIf(this LoggerConfiguration self, Func<bool> condition, Action<LoggerSinkConfiguration> sink)
        {
            if(condition())
                sink(self.WriteTo);

            return self;
        }

        public static LogEventLevel LevelToSerilogLevel(this LogSettings self)
        {
            if (self == null)
                return LogEventLevel.Error;

            // The comparison is case-insensitive on "info" and "warn"; null settings or any other
            // text, such as "debug", give Error.
            if (self.Level.ToLower() == "info")
                return LogEventLevel.Information;
            else if (self.Level.ToLower() == "warn")
                return LogEventLevel.Warning;

            return LogEventLevel.Error;
        }
    }
}
