/*
 * Gives Lua rule scripts a log call tagged with the script's path and one stopwatch-based timer;
 * members marked MoonSharpHidden stay invisible to scripts.
 */
using System.Diagnostics;
using NLog;

namespace Acars.Rules.Lua
{
    [MoonSharp.Interpreter.MoonSharpUserData]
    public class AcarsHelpers
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        [MoonSharp.Interpreter.MoonSharpHidden]
        private readonly string FilePath;

        [MoonSharp.Interpreter.MoonSharpHidden]
        private Stopwatch Stopwatch = new Stopwatch();

        [MoonSharp.Interpreter.MoonSharpHidden]
        public AcarsHelpers(string FilePath)
        {
            this.FilePath = FilePath;
        }

        public void Log(string text)
        {
            Logger.Info($"LUA:{FilePath}, log={text}");
        }

        /// <summary>
        /// Calling this while the timer runs does not restart it, so repeated calls keep the first
        /// start time.
        /// </summary>
        public void StartTimer()
        {
            if (Stopwatch.IsRunning)
            {
                return;
            }

            Stopwatch.Reset();
            Stopwatch.Start();
        }
        public void StopTimer()
        {
            if (!Stopwatch.IsRunning)
            {
                return;
            }

            Stopwatch.Reset();
            Stopwatch.Stop();
        }

        /// <summary>
        /// Returns true once, when at least time seconds have passed, and stops the timer; after
        /// StartTimer, TimeElapsed(5) at 6 s is true and later calls are false until StartTimer
        /// runs again.
        /// </summary>
        public bool TimeElapsed(int time)
        {
            if (!Stopwatch.IsRunning)
            {
                return false;
            }
            else
            {
                if (Stopwatch.Elapsed.TotalSeconds >= time)
                {
                    StopTimer();
                    return true;
                }
                return false;
            }
        }
    }
}
