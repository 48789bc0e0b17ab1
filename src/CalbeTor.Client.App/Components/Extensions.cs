/*
 * Extension helpers that swap a null string array for an empty one and append a sequence to an
 * observable collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CalbeTor.Client.App.Components
{
	public static class Extensions
	{
		public static string[] NullToEmpty(this string[] self)
		{
			return self ?? new string[] { };
		}

        public static void AddRange<T>(this ObservableCollection<T> self, IEnumerable<T> items)
        {
            // Items are added one at a time, so the collection raises one change notification per
            // item.
            foreach (var x in items)
                self.Add(x);
        }
	}
}
