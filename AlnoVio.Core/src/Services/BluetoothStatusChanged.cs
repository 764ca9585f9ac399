/*
 * Declares an event signature that passes the service object and BluetoothStatusChangedArgs.
 */
using AlnoVio.Core.Events;

namespace AlnoVio.Core.Services
{
    public delegate void BluetoothStatusChanged(object service, BluetoothStatusChangedArgs args);    
}
