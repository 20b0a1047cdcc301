using System;

namespace SeldaLix
{
    /// <summary>
    /// Counts events and the rate of the last whole second: OnEventOccured counts one, and
    /// OnTimePassed, fed with the real time that passed, closes each second, so
    /// EventsCountPerSecond1s is the count of the last closed second.
    /// </summary>
    public class EventsCounter
    {
        private long _totalCount;
        private int _countInCurrentSecond;
        private TimeSpan _timeInCurrentSecond;
        private int _eventsCountPerSecond1s;
        private readonly object _lock = new object();

        public void OnEventOccured()
        {
            lock (_lock)
            {
                _totalCount++;
                _countInCurrentSecond++;
            }
        }

        public void OnTimePassed(TimeSpan timePassed)
        {
            lock (_lock)
            {
                _timeInCurrentSecond += timePassed;
                if (_timeInCurrentSecond >= TimeSpan.FromSeconds(1))
                {
                    // a pause of several seconds leaves no event in the seconds after the first
                    _eventsCountPerSecond1s = _timeInCurrentSecond >= TimeSpan.FromSeconds(2) ? 0 : _countInCurrentSecond;
                    _countInCurrentSecond = 0;
                    _timeInCurrentSecond = TimeSpan.FromTicks(_timeInCurrentSecond.Ticks % TimeSpan.TicksPerSecond);
                }
            }
        }

        public int EventsCountPerSecond1s
        {
            get { return _eventsCountPerSecond1s; }
        }

        public long TotalCount
        {
            get { return _totalCount; }
        }

        public string Report
        {
            get { return string.Format("total: {0}, per second: {1}", _totalCount, _eventsCountPerSecond1s); }
        }
    }
}
