using System;
using System.Linq;
using CalbeTor.Package;
using Newtonsoft.Json;
using Xunit;

namespace CalbeTor.Tests.Package
{
    public class SemVersionTests
    {
        private class Holder
        {
            public SemVersion Version { get; set; }
        }

        [Fact]
        public void Orders_semantically()
        {
            var sorted = new[] { "1.10.0", "1.2.0", "1.2.0-beta.11", "1.2.0-beta.2", "1.2.0-alpha", "0.9.9" }
                .Select(x => SemVersion.Parse(x)).OrderBy(x => x).Select(x => x.ToString());
            Assert.Equal(new[] { "0.9.9", "1.2.0-alpha", "1.2.0-beta.2", "1.2.0-beta.11", "1.2.0", "1.10.0" }, sorted);
            // Strings convert to SemVersion, so they can be compared directly.
            Assert.True(SemVersion.Parse("2.0.0") > "1.9.9");
            Assert.True((SemVersion)"1.0.0-rc.1" < "1.0.0");
            // A missing patch counts as 0 unless parsing is strict.
            Assert.True(SemVersion.Parse("1.2") == "1.2.0");
            // Build metadata is ignored when comparing but kept by ToString.
            Assert.Equal(0, SemVersion.Compare(SemVersion.Parse("1.0.0+b1"), "1.0.0+b2"));
            Assert.Equal("3.1.4-rc.1+build.7", SemVersion.Parse("3.1.4-rc.1+build.7").ToString());
        }

        [Fact]
        public void Parse_refuses_invalid_and_strict_needs_all_numbers()
        {
            Assert.Throws<ArgumentException>(() => SemVersion.Parse("one.two"));
            Assert.Throws<ArgumentException>(() => SemVersion.Parse("1.0.0-"));
            // Strict mode refuses a missing part with a different exception type than invalid
            // text.
            Assert.Throws<InvalidOperationException>(() => SemVersion.Parse("1.2", true));
            Assert.Equal(1, SemVersion.Parse("1.2.3", true).Major);
        }

        [Fact]
        public void Json_holds_the_string_form()
        {
            // The version is written as a plain JSON string and reads back equal.
            var json = JsonConvert.SerializeObject(new { Version = SemVersion.Parse("1.2.3-beta") });
            Assert.Equal("{\"Version\":\"1.2.3-beta\"}", json);
            Assert.Equal(SemVersion.Parse("1.2.3-beta"), JsonConvert.DeserializeObject<Holder>(json).Version);
        }
    }
}
