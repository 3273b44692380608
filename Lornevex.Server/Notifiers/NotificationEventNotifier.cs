/*
 * Each change event atomically increments the program-wide notification counter before waking the
 * status notifier, so a woken listener already sees the new value.
 */
using System.Threading;
using Calbenex.Interfaces.Events;
using System;

namespace Lornevex.Server.Notifiers
{
    public class NotificationEventNotifier : ChangeEventNotifier
    {
        public override void Subscribe()
        {
            this.NewEvent += SignalNewEvent;
        }
        
        private void SignalNewEvent(object sender, EventArgs args)
        {
            Interlocked.Increment(ref Program.LastNotificationUpdateID);
            Program.StatusEventNotifyer.SignalNewEvent();
        }
    }
}
