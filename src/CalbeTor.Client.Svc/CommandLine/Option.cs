namespace CalbeTor.Client.Svc.CommandLine
{
    /// <summary>
    /// A command line switch, matched by its short or long name.
    /// </summary>
    public class Option
    {
        public string ShortSwitch { get; }
        public string LongSwitch { get; }
        public string Description { get; private set; } = string.Empty;
        public bool RequiresArg { get; private set; }
        public bool Required { get; private set; }
        /// <summary>
        /// Set while parsing; stays false and null when the switch is not given.
        /// </summary>
        public bool IsPresent { get; set; }
        public string Value { get; set; }

        public Option(string shortSwitch, string longSwitch)
        {
            ShortSwitch = shortSwitch;
            LongSwitch = longSwitch;
        }

        /// <summary>
        /// The builder methods return the same instance so that calls can be chained.
        /// </summary>
        public Option WithDescription(string description)
        {
            Description = description;
            return this;
        }

        /// <summary>
        /// With this set, the switch expects a value to follow it.
        /// </summary>
        public Option RequiresArgument()
        {
            RequiresArg = true;
            return this;
        }
    }
}
