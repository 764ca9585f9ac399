/*
 * Event arguments for Bluetooth service events. The base type carries the service that raised the
 * event, and the status-change type adds the status before and after the change.
 */
using System;
using AlnoVio.Core.Services;

namespace AlnoVio.Core.Events
{
    public class BluetoothServiceEventArgs : EventArgs
    {
        public IBluetoothService Service { get; protected set; }

        public BluetoothServiceEventArgs(IBluetoothService service)
        {
            this.Service = service;
        }
    }

    public class BluetoothStatusChangedArgs : BluetoothServiceEventArgs
    {
        /// <summary>
        /// Setters are protected, so only this type and its subclasses can change the values after
        /// construction.
        /// </summary>
        public BluetoothServiceStatus PreviousStatus { get; protected set; }
        public BluetoothServiceStatus NewStatus { get; protected set; }

        public BluetoothStatusChangedArgs(IBluetoothService service, BluetoothServiceStatus previousStatus, BluetoothServiceStatus newStatus)
            : base(service)
        {
            this.PreviousStatus = previousStatus;
            this.NewStatus = newStatus;
        }
    }
}
