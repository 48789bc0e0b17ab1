using System;
using System.Collections.Generic;

namespace CalbeTor.Client.App.Helpers
{
    /// <summary>
    /// Orders by a comparison, reversed when Descending is set.
    /// </summary>
    public class OrderComparer<T> : IComparer<T>
    {
        private readonly Func<T, T, int> _compare;

        public bool Descending { get; set; }

        public OrderComparer(Func<T, T, int> compare)
        {
            _compare = compare;
        }

        public int Compare(T x, T y) => Descending ? _compare(y, x) : _compare(x, y);
    }
}
