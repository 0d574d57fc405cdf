using System;
using System.Timers;

namespace MeltaRo
{
    public class Delayer
    {
        Timer _timer;

        public Delayer(long millis, Action action)
        {
            _timer = new Timer { Interval = millis, AutoReset = false };
            _timer.Elapsed += (s, e) => action();
        }

        public void ResetAndTick()
        {
            _timer.Stop();
            _timer.Start();
        }

        public void Stop() => _timer.Stop();
    }
}
