/*
 * Event argument types for probe events, all built on a base that carries the device. One type
 * adds the previous state for status changes. The command and notification types add their kind,
 * and each has a generic subclass that also carries a typed parameter.
 */
using System;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Events
{
    public class ProbeEventArgs : EventArgs 
    {
        public IDevice Device { get; private set; }

        public ProbeEventArgs(IDevice device)
        {
            this.Device = device;
        }
    }

    public class ProbeStatusChangedArgs : ProbeEventArgs
    {
        /// <summary>
        /// Unlike the other properties here, this one has a public setter, so a handler can change
        /// it after the event is raised.
        /// </summary>
        public ProbeState PreviousState { get; set; }

        public ProbeStatusChangedArgs(IDevice device, ProbeState previousState)
            : base(device)
        {
            this.PreviousState = previousState;
        }
    }

    public class ProbeCommandArgs : ProbeEventArgs
    {
        public CommandType Command { get; protected set; }

        public ProbeCommandArgs(IDevice probe, CommandType command) : base(probe)
        {
            this.Command = command;
        }
    }
    /// <summary>
    /// Adds a parameter of any type; the device and command are passed on to the non-generic base.
    /// </summary>
    public class ProbeCommandArgs<T> : ProbeCommandArgs
    {
        public T Parameter { get; protected set; }

        public ProbeCommandArgs(IDevice probe, CommandType command, T parameter) : base(probe, command)
        {
            this.Parameter = parameter;
        }
    }

    public class ProbeNotificationArgs : ProbeEventArgs
    {
        public NotificationType Notification { get; protected set; }

        public ProbeNotificationArgs(IDevice device, NotificationType notification)
            : base(device)
        {
            this.Notification = notification;
        }
    }

    public class ProbeNotificationArgs<T> : ProbeNotificationArgs
    {
        public T Parameter { get; protected set; }

        public ProbeNotificationArgs(IDevice device, NotificationType notification, T parameter)
            : base(device, notification)
        {
            this.Parameter = parameter;
        }
    }
}
