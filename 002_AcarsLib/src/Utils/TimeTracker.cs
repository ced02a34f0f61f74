using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace AcarsLib.Utils
{
    /// <summary>
    /// One running stretch of time. An EndTime that was never set means the stretch adds nothing.
    /// </summary>
    public class TimePair
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        public TimeSpan ElapsedTime()
        {
            if (EndTime == DateTime.MinValue)
            {
                return new TimeSpan(0);
            }
            // Both ends are turned into UTC first, so mixing local and UTC values does not shift
            // the result.
            return EndTime.ToUniversalTime() - StartTime.ToUniversalTime();
        }
    }

    /// <summary>
    /// Adds up several start and end stretches and can take off the recorded pause time.
    /// </summary>
    public class TimeTracker
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        public TimeTracker()
        {
            TimePairs = new List<TimePair>();
            PauseTimes = new List<TimeSpan>();
        }

        public bool Started { get; set; }

        /// <summary>
        /// End sets this to false, so after a flight has ended, Update no longer moves its end
        /// time.
        /// </summary>
        public bool Updateable { get; set; } = true;

        public List<TimePair> TimePairs { get; set; }
        public List<TimeSpan> PauseTimes { get; set; }
        private TimeSpan TotalPauseTime
        {
            get { return PauseTimes != null ? new TimeSpan(PauseTimes.Sum(span => span.Ticks)) : TimeSpan.Zero; }
        }

        /// <summary>
        /// Each Start opens a new pair. It does not reset Updateable, so after End the new pair
        /// never gets an end time and counts as zero.
        /// </summary>
        public void Start()
        {
            var now = DateTime.UtcNow;
            TimePair pair = new TimePair();
            pair.StartTime = now.ToUniversalTime();
            TimePairs.Add(pair);
            Started = true;
        }

        /// <summary>
        /// Only the most recent pair gets an end time. It only works when the tracker was started
        /// and has not already ended.
        /// </summary>
        public void End()
        {
            if (!Started || !Updateable || TimePairs.Count == 0)
            {
                return;
            }
            var now = DateTime.UtcNow;
            if (TimePairs.Count > 0)
            {
                TimePairs[TimePairs.Count - 1].EndTime = now.ToUniversalTime();
            }
            Updateable = false;
            Started = false;
        }

        /// <summary>
        ///     Adds a length of time the player has spent paused, e.g. taking a break.
        /// </summary>
        public void AddPauseTime(TimeSpan pauseTime)
        {
            PauseTimes.Add(pauseTime);
        }

        /// <summary>
        ///     Updates the current time pair end time with the current time, for elapsed time calculation.
        /// </summary>
        public void Update()
        {
            Update(DateTime.UtcNow);
        }

        /// <summary>
        ///     Updates the current time pair end time with a specified time, for elapsed time calculation.
        /// </summary>
        public void Update(DateTime time)
        {
            if (!Updateable)
            {
                return;
            }
            if (TimePairs.Count == 0)
            {
                return;
            }
            // Always writes to the most recent pair, so calling this before Start has no effect.
            TimePairs[TimePairs.Count - 1].EndTime = time.ToUniversalTime();
        }

        /// <summary>
        ///     Gets the elapsed time across all start and pause times.
        /// </summary>
        public TimeSpan ElapsedTime(bool includePaused = false)
        {
            if (TimePairs.Count == 0)
            {
                return TimeSpan.Zero;
            }
            TimeSpan span = new TimeSpan(0);
            foreach (TimePair pair in TimePairs)
            {
                span = span.Add(pair.ElapsedTime());
            }
            // Pauses are taken off unless includePaused is true. For example, 2 h of pairs
            // minus 15 min of pauses gives 1 h 45 min.
            return span - (includePaused ? TimeSpan.Zero : TotalPauseTime);
        }

        private void LogPairs()
        {
            foreach (TimePair pair in TimePairs)
            {
                Log.Info($"Current pairs {pair.StartTime} - {pair.EndTime}");
            }
        }
    }
}
