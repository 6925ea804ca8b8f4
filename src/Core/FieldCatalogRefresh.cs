using System;

namespace EVROTEC.Accessibility.Core
{
    // Bounded builds shared by the catalogue scans: categories are built while
    // the caller's per-tick budget allows, a priority category jumps the queue,
    // and the dependent category builds last. Once a sweep has finished, the
    // next one starts after the refresh interval.
    internal sealed class FieldCatalogRefresh
    {
        /// <summary>
        /// Measured in the same units as the now value callers pass; the next sweep may start once
        /// now reaches the finish time plus 200.
        /// </summary>
        private const long RefreshInterval = 200;

        private readonly int _categoryCount,
            _dependentCategory;
        private readonly bool[] _captured;
        private int _next;
        private long _due;

        public FieldCatalogRefresh(int categoryCount, int dependentCategory)
        {
            _categoryCount = categoryCount;
            _dependentCategory = dependentCategory;
            _captured = new bool[_categoryCount];
        }

        internal bool Pending => _next < _categoryCount;

        internal bool HasCompleted { get; private set; }

        internal void Reset()
        {
            _next = 0;
            _due = 0;
            HasCompleted = false;
            Array.Clear(_captured);
        }

        internal void Run(
            long now,
            Func<bool> canContinue,
            Action<int> capture,
            int priority = -1)
        {
            // After a finished sweep nothing runs until the due time; then the captured marks
            // reset and a new sweep begins.
            if (!Pending)
            {
                if (now < _due)
                {
                    return;
                }

                _next = 0;
                Array.Clear(_captured);
            }

            // The priority category is built at most once per sweep and never ahead of the
            // dependent category, which must wait for all the others.
            if (priority >= 0 && priority < _categoryCount &&
                priority != _dependentCategory && !_captured[priority] && canContinue())
            {
                Capture(priority);
            }

            while (Pending && canContinue())
            {
                // The dependent set builds last.
                int category = 0;
                // When every other category is captured, the search reaches the end and only the
                // dependent category remains, so it is always built last.
                while (category < _categoryCount &&
                       (category == _dependentCategory || _captured[category]))
                {
                    category++;
                }

                Capture(category == _categoryCount ? _dependentCategory : category);
            }

            if (!Pending)
            {
                _due = now + RefreshInterval;
                HasCompleted = true;
            }

            // Each category is counted once per sweep, so Pending ends after exactly categoryCount
            // captures.
            void Capture(int category)
            {
                capture(category);
                _captured[category] = true;
                _next++;
            }
        }
    }
}
