/*
 * Talks to a temperature probe over a Bluetooth RFCOMM socket. Connect opens the socket under
 * StatusLockHandle, moving the status from Disconnected to Connecting to Connected. If the
 * service-record socket fails with an IO error, it tries a channel-1 socket made by reflection.
 * Start then runs a reader thread that reads 128-byte replies and dispatches them by command, plus
 * a one-second timer that writes temperature requests. A read or write error calls Disconnect,
 * which stops the timer, closes the streams and the socket, and sets Disconnected. Start depends
 * on Connect having run first, because it hands the current Socket to the thread.
 */
using System;
using System.Threading;
using Android.Bluetooth;
using AlnoVio.Core;
using AlnoVio.Core.Configurations.Bluetooth;
using AlnoVio.Core.Models;
using AlnoVio.Logging;
using System.Diagnostics;
using AlnoVio.Core.Helpers;

namespace AlnoVio.Cross.Droid.Models
{
    internal class ProbeSocket : DeviceBase<IProbeConfigurationSocket>, IConfigurationDelegateSocket
    {
        public override bool IsPaired => true;

        private BluetoothDevice NativeDevice;
        private BluetoothSocket Socket;
        private Thread ReaderThread;
        /// <summary>
        /// A non-null value means polling is running; Start and Stop use it as the started flag.
        /// </summary>
        private IDisposable CommandTimer;

        /// <summary>
        /// Times the span from the connect attempt to the open socket, for LogConnectionTime.
        /// </summary>
        private Stopwatch _connectionTimer;

        public ProbeSocket(IProbeEventDelegate service, Guid id, string address, string name, BluetoothDevice device, IProbeConfigurationSocket config, ILogger logger = null) : base(service, config)
        {
            NativeDevice = device;
            Configuration = config;
            Configuration.Id = id;
            Configuration.Address = address;
            Configuration.Name = name;

            _connectionTimer = new Stopwatch();

            Logger = logger;
        }

        public override void Dispose()
        {
            Stop();
        }

        public override void ExecuteOnMainThread(Action action)
        {
            // The action is posted to the application's main-thread context, so it runs later, not
            // before this method returns.
            Android.App.Application.SynchronizationContext.Post(_ => action.Invoke(), null);
        }

        public override bool Connect(object manager = null)
        {
            // A quick check without the lock, repeated under the lock because another thread may
            // change Status between the two checks.
            if (ProbeState.Disconnected != Status) return false;

            lock (StatusLockHandle)
            {
                if (ProbeState.Disconnected != Status) return false;

                _connectionTimer.Reset();
                _connectionTimer.Start();

                Logger.Info($"{Name} is connecting...");
                SetStatus(ProbeState.Connecting);

                try
                {
                    // The configured service Guid is turned into a Java UUID through its string
                    // form.
                    var uuid = Java.Util.UUID.FromString(Configuration.ServiceIdentifier.ToString());
                    Socket = NativeDevice.CreateRfcommSocketToServiceRecord(uuid);
                    Socket.Connect();
                    LogConnectionTime();

                    SetStatus(ProbeState.Connected);
                    return true;
                }
                catch (Java.IO.IOException ex)
                {
                    Logger.Warn("Error opening socket: " + ex.Message);
                    Logger.Info("Attempting fallback socket connection...");

                    try
                    {
                        Socket?.Close();
                        Socket = null;
                        // The fallback calls the non-public createRfcommSocket(int) through
                        // reflection with channel 1, skipping the service-record lookup.
                        Socket = (BluetoothSocket)NativeDevice.Class.GetMethod("createRfcommSocket", new Java.Lang.Class[] { Java.Lang.Integer.Type }).Invoke(NativeDevice, 1);
                        Socket.Connect();
                        LogConnectionTime();

                        SetStatus(ProbeState.Connected);
                        return true;
                    }
                    catch (Exception fex)
                    {
                        SetStatus(ProbeState.Disconnected);
                        Logger.Error("Error opening fallback socket: " + fex.Message);
                    }
                    finally
                    {
                        // The stopwatch is cleared whatever the fallback's outcome; on success
                        // LogConnectionTime has already reset it.
                        _connectionTimer.Stop();
                        _connectionTimer.Reset();
                    }
                }
                catch (Exception ex)
                {
                    // Errors other than IOException, such as a UUID string that cannot be parsed,
                    // skip the fallback.
                    SetStatus(ProbeState.Disconnected);
                    Logger.Error("Error opening socket: " + ex.Message);
                }
            }
            return false;
        }

        public override bool Disconnect(object manager = null)
        {
            // Disconnecting counts as done: closing the socket makes the reader thread's Read
            // fail, and the Disconnect calls it then makes return false here.
            if (ProbeState.Disconnected == Status || ProbeState.Disconnecting == Status) return false;

            lock (StatusLockHandle)
            {
                if (ProbeState.Disconnected == Status || ProbeState.Disconnecting == Status) return false;

                SetStatus(ProbeState.Disconnecting);
                // Stops further timer ticks before the socket closes; the stopwatch is reset as
                // well.
                Stop();

                Socket?.InputStream?.Close();
                Socket?.OutputStream?.Close();
                Socket?.Close();
                Socket = null;

                SetStatus(ProbeState.Disconnected);
            }

            return true;
        }

        public override bool Start()
        {
            // Same double check as Connect, so two callers cannot start two timers.
            if (CommandTimer != null) return false;

            lock (StatusLockHandle)
            {
                if (CommandTimer != null) return false;

                try
                {
                    ReaderThread = new Thread(Run);
                    // The thread keeps the socket it was given; after a reconnect a new Start is
                    // needed to read from the new socket.
                    ReaderThread.Start(Socket);
                    // The first request goes out after 1000 ms, then one every 1000 ms.
                    CommandTimer = new Timer(RequestTemperature, null, 1000, 1000);
                    return true;
                }
                catch (Exception)
                {
                }
            }

            return false;
        }

        public void Run(object parameter)
        {
            var socket = parameter as BluetoothSocket;
            // The loop ends once the socket drops or Disconnect has set Disconnected; the last
            // Disconnect below returns false if that already happened.
            while (socket.IsConnected && Status != ProbeState.Disconnected)
            {
                try
                {
                    var buffer = new byte[128];
                    // Reads until one whole 128-byte reply is in: a reply can arrive split across
                    // reads, and a read never takes bytes of the next reply.
                    var read = 0;
                    int count;
                    while (read < buffer.Length && (count = socket.InputStream.Read(buffer, read, buffer.Length - read)) > 0)
                    {
                        read += count;
                    }
                    // If the stream ends before 128 bytes, the rest of the buffer stays zero and
                    // is still processed.
                    ProcessResponse(buffer);
                }
                catch (Exception)
                {
                    // After this the status is Disconnected, so the loop condition ends the
                    // thread.
                    Disconnect();
                }
            }
            Disconnect();
        }

        public override void Stop()
        {
            _connectionTimer.Stop();
            _connectionTimer.Reset();

            if (CommandTimer != null)
            {
                CommandTimer.Dispose();
                CommandTimer = null;
            }

            // Only the reference is dropped; the thread ends when its socket closes or the status
            // becomes Disconnected.
            ReaderThread = null;
        }

        private void RequestTemperature(object state)
        {
            // Ticks before a socket exists, or after Disconnect cleared it, send nothing.
            if (Socket == null) return;

            try
            {
                var temp = Configuration.CreateRequest(CommandType.GetTemperature);
                var data = temp.Serialize();
                if (Socket.OutputStream.CanWrite)
                {
                    Socket.OutputStream.Write(data, 0, data.Length);
                }
            }
            catch (Exception)
            {
                Disconnect();
            }
        }

        /// <summary>
        /// A temperature reply carries firmware, temperature and battery together; commands not
        /// listed here are ignored.
        /// </summary>
        private void ProcessResponse(byte[] buffer)
        {
            var response = Configuration.CreateResponse(buffer);
            switch (response.Command)
            {
                case CommandType.GetTemperature:
                    OnFirmwareChanged(response.FirmwareVersion);
                    OnTemperatureChanged(response.Temperature);
                    OnBatteryLevelChanged(response.BatteryLevel);
                    break;

                case CommandType.ButtonPressed:
                    OnButtonPressed();
                    break;
                
                case CommandType.ShutDown:
                    Logger.Info($"{Configuration.Name} is shutting down...");
                    break;
            }
        }

        public override void EnsureConnected()
        {
        }

        /// <summary>
        /// The "g" format gives, for example, 0:00:01.5 for one and a half seconds.
        /// </summary>
        private void LogConnectionTime()
        {
            _connectionTimer.Stop();
            var ts = _connectionTimer.Elapsed;
            Logger.Info($"{Name} connected in " + ts.ToString("g"));
            _connectionTimer.Reset();
        }

        public override void WriteToCharacteristic(byte[] command)
        {
            throw new NotSupportedException();
        }

        public override bool IsDishTempWriting()
        {
            throw new NotSupportedException();
        }
    }
}
