/*
 * Defines temperature units and a disposable probe device contract. The contract exposes identity,
 * pairing, status, battery, signal and temperature, and has methods to connect, start, stop, write
 * commands and keep a connection alive.
 */
using System;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Defines the unit of a temperature.
    /// </summary>
    public enum TemperatureUnit : byte
    {
        /// <summary>
        /// Celsius
        /// </summary>
        Celsius = 0,

        /// <summary>
        /// Fahrenheit
        /// </summary>
        Fahrenheit = 1,
        /// <summary>
        /// F is a second name for the value 1, so Enum.ToString on Fahrenheit may return either
        /// name.
        /// </summary>
        F = Fahrenheit
    }

    public interface IDevice : IDisposable
    {
        bool IsPaired { get; }

        ProbeState Status { get; }

        Guid Id { get; }

        string Name { get; }

        string Address { get; }

        string Description { get; }

        string Alias { get; set; }

        string Color { get; set; }

        bool HasColorAssigned { get; }

        double? BatteryLevel { get; set; }

        int? SignalStrength { get; set; }

        Temperature Temperature { get; set; }

        bool IsGattDevice { get; }

        void SetStatus(ProbeState status, string connectionTimerTag = "");

        /// <summary>
        /// Connect and Disconnect take an untyped optional manager and report the outcome as a
        /// bool.
        /// </summary>
        bool Connect(object manager = null);

        bool Disconnect(object manager = null);

        bool Start();

        void Stop();

        bool IsDishTempWriting();

        void WriteToCharacteristic(byte[] command);

        void CheckBatteryLevel();

        void Touch();

        void EnsureConnected();

        string AliasOrName();
    }
}
