/*
 * Provides a one-shot receive timeout built from a timer and an AutoResetEvent. Start clears the
 * event and arms the timer. When the timer fires (Expired) or Cancel is called, the timer is
 * stopped and the event is set, so a thread waiting on that event wakes either way.
 */
using System.Threading;
using static NVXTool.RxTimeout;

namespace NVXTool
{
    public static class RxTimeout
    {
        public struct TimerEventPair
        {
            public Timer Timer;
            public AutoResetEvent Event;

            public TimerEventPair(Timer Timer, AutoResetEvent Event)
            {
                this.Timer = Timer;
                this.Event = Event;
            }
        }
        public static void Expired(object o)
        {
            // The timer callback state arrives as object, so any state that is not a
            // TimerEventPair is ignored.
            if(o is TimerEventPair)
            {
                var oPair = ((TimerEventPair)o);
                // Passing -1 for both due time and period disables the timer before the event is
                // signalled.
                oPair.Timer?.Change(-1, -1);
                oPair.Event?.Set();
            }
        }

        public static void Cancel(TimerEventPair Info)
        {
            Info.Timer.Change(-1, -1);
            Info.Event.Set();
        }

        public static Timer Start(Timer TimeoutTimer, AutoResetEvent DelimiterEvent, long DueTime)
        {
            // Clearing the event first stops an earlier, stale signal from satisfying the new
            // wait.
            DelimiterEvent.Reset();
            // An existing timer is re-armed as one-shot (period -1) rather than replaced.
            if (TimeoutTimer != null)
                TimeoutTimer.Change(DueTime, -1);
            else
                TimeoutTimer = new Timer(Expired, new TimerEventPair(TimeoutTimer, DelimiterEvent), DueTime, -1);
            return TimeoutTimer;
        }
    }
}
