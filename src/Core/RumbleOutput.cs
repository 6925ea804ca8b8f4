using System;

namespace EVROTEC.Accessibility.Core
{
    // A commanded vibration stops when its duration elapses, so a sustained
    // state must be re-sent before then. A failed command releases the
    // motors rather than leaving a vibration nobody will ever stop.
    internal sealed class RumbleOutput
    {
        private readonly Func<ushort, ushort, uint, bool> _send;

        /// <summary>
        /// The refresh interval is half the duration, so a sustained vibration is re-sent well
        /// before it would expire.
        /// </summary>
        private const uint DurationMs = 60000;
        private const long RefreshMs = 30000;
        private ushort _low;
        private ushort _high;
        private long _refreshAt;

        public RumbleOutput(Func<ushort, ushort, uint, bool> send)
        {
            _send = send;
        }

        internal bool Active
        {
            get { return _low != 0 || _high != 0; }
        }

        internal bool Set(ushort low, ushort high, long now)
        {
            bool any = low != 0 || high != 0;
            // Zero means "stop" and needs no duration.
            if (!_send(low, high, any ? DurationMs : 0))
            {
                // After a failed send, a stop is attempted and its result ignored. State is then
                // cleared so Refresh does not keep retrying.
                _send(0, 0, 0);
                Reset();
                return false;
            }

            _low = low;
            _high = high;
            // A zero refresh time with zero intensities keeps Active false, so Refresh does
            // nothing.
            _refreshAt = any ? now + RefreshMs : 0;
            return true;
        }

        internal bool Refresh(long now)
        {
            // Re-sends only when a vibration is active and due. A failure there stops the motors
            // and returns false.
            return !Active || now < _refreshAt || Set(_low, _high, now);
        }

        internal void Stop()
        {
            if (Active)
            {
                _send(0, 0, 0);
            }
            Reset();
        }

        /// <summary>
        /// Clears state without sending anything. Stop is the method that also tells the motors to
        /// stop.
        /// </summary>
        internal void Reset()
        {
            _low = _high = 0;
            _refreshAt = 0;
        }
    }
}
