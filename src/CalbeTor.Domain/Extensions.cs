/*
 * Small helpers that run an action per item, fill unset Version parts with zero, and test a
 * SemVersion against version strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalbeTor.Domain
{
    public static class Extensions
    {
        public static void ForEach<T>(this IEnumerable<T> self, Action<T> action) {
            foreach (T i in self)
            {
                action(i);
            }
        }

        public static Version Normalize(this Version self) {
            var minor = self.Minor == -1 ? 0 : self.Minor;
            var build = self.Build == -1 ? 0 : self.Build;
            var revision = self.Revision == -1 ? 0 : self.Revision;
            return new Version(self.Major, minor, build, revision);
        }

        public static bool IsLatest(this CalbeTor.Package.SemVersion self, IEnumerable<string> otherVersion) {
            // The result is true for an empty list, and false as soon as any parsed version ranks
            // above self.
            foreach(var i in otherVersion.OrderBy(x => x).Select(x => CalbeTor.Package.SemVersion.Parse(x, false))) {
                if(self.CompareTo(i) < 0) {
                    return false;
                }
            }

            return true;
        }
    }
}
