/*
 * Collects the shared enums, interfaces and delegates used across the core and the Bluetooth probe
 * configurations. Many enums give several names to one value. Those names are interchangeable when
 * compared, switched on or stored as numbers, and which name `ToString` returns for a shared value
 * is not guaranteed. The Bluetooth namespace holds the per-model property enums used as dictionary
 * values, the GATT and socket configuration contracts, and the probe command and event codes.
 * Enums without explicit values are numbered by declaration order, so inserting or reordering
 * members changes the numbers of every later member.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using AlnoVio.Core.Models;

namespace AlnoVio.Core
{
    /// <summary>
    /// Singular and plural members alternate from 0 (`Assessment`) to 27 (`AssessmentSummaries`).
    /// The upper-case names and `Location` are aliases, not new keys.
    /// </summary>
    public enum AliasKey
    {
        Assessment,
        Assessments,
        Assignment,
        Assignments,
        Category,
        Categories,
        CMUser,
        CMUsers,
        Question,
        Questions,
        CommonIssueGroup,
        CommonIssueGroups,
        CommonIssue,
        CommonIssues,
        PreventativeActionGroup,
        PreventativeActionGroups,
        PreventativeAction,
        PreventativeActions,
        Owner,
        Owners,
        Priority,
        Priorities,
        Period,
        Periods,
        Organization,
        Organizations,
        AssessmentSummary,
        AssessmentSummaries,
        /// <summary>
        /// Aliases reuse existing values: `CATEGORIES` is 5, `QUESTIONS` is 9, `SUMMARY` is 26 and
        /// `Location` is 24.
        /// </summary>
        CATEGORIES = Categories,
        QUESTIONS = Questions,
        SUMMARY = AssessmentSummary,
        Location = Organization
    }

    /// <summary>
    /// `Unknown` is 3 and `InProgress` is 4 because they follow `CompletedAndSynced`.
    /// `default(AssessmentStatus)` is `New`.
    /// </summary>
    public enum AssessmentStatus
    {
        New,
        Completed,
        CompletedAndSynced,
        Unknown,
        InProgress,
        Complete = Completed,
        NotStarted = New
    }

    /// <summary>
    /// `Enabling` is 1, `Available` is 2 and `Scanning` is 3. Both `Disabled` and `Unavailable`
    /// equal `Off` (4), so they cannot be told apart at run time.
    /// </summary>
    public enum BluetoothServiceStatus
    {
        None,        
        Enabling,
        Available,
        Scanning,
        Off,
        Idle = Available,
        Searching = Scanning,
        Disabled = Off,
        Unavailable = Off
    }

    /// <summary>
    /// `Pass`, `Fail` and `No` are aliases of the completed outcomes. `Fail` and `No` are the same
    /// value, 2.
    /// </summary>
    public enum ChecklistItemStatus
    {
        New,
        CompletedSuccess,
        CompletedFailure,
        Completed,
        Inspected = Completed,
        Pass = CompletedSuccess,
        Fail = CompletedFailure,
        No = CompletedFailure,
        NotStarted = New,
        Unchecked = New
    }

    /// <summary>
    /// Enum value 0 is `Unknown` and also `N_A`. Short aliases such as `Bool` and `Probe` parse to
    /// the same values as the long names.
    /// </summary>
    public enum ChecklistItemType
    {
        Unknown,
        Boolean,
        ManualTemp,
        Text,
        ProbeTemp,
        Photo,
        Numeric,
        MultipleChoice,
        PassiveTemp,
        AutoTemp,
        AutoHumidity,
        TimedTemp,
        HoldingTemp,
        Signature,
        Bool = Boolean,
        Probe = ProbeTemp,
        MultipleChoiceList = MultipleChoice,
        N_A = Unknown
    }

    public enum ChecklistStatus
    {
        New,
        ActivityAlertLow,
        ActivityAlertMed,
        ActivityAlertHigh,
        Partial,
        Missed,
        Completed,
        CompletedAndSynced,
        Unknown
    }

    /// <summary>
    /// Backed by a byte with explicit codes 0x00–0x05, so each member fits a single byte of a
    /// message. The aliases at the end add no new codes.
    /// </summary>
    public enum CommandType : byte
    {
        Unknown = 0x00,
        Identify = 0x01,
        GetValues = 0x02,
        SetValues = 0x03,
        ButtonPress = 0x04,
        ShuttingDown = 0x05,
        GetTemperature = GetValues,
        ButtonPressed = ButtonPress,
        ShutDown = ShuttingDown
    }

    /// <summary>
    /// A characteristic of a connected device with capability flags, a raw byte value and
    /// start/pause/resume/stop control. `Type` is the app-wide `PropertyType` it represents.
    /// </summary>
    public interface ICharacteristic
    {
        bool CanRead { get; }
        bool CanWrite { get; }
        bool CanNotify { get; }
        bool CanIndicate { get; }
        bool? IsNotifying { get; set; }
        bool? IsIndicating { get; set; }
        bool IsStarted { get; }
        Guid Id { get; }
        PropertyType Type { get; }

        byte[] GetValue();
        bool SetValue(byte[] data);
        bool Start();
        void Pause();
        void Resume();
        void Stop();
    }

    public interface IColorPicker
    {
        /// <summary>
        /// The second overload takes key/value pairs of color and name. Both overloads return a
        /// string chosen by the user.
        /// </summary>
        Task<string> DisplayAsync(string title, IEnumerable<string> colors, string cancelText = "Cancel");
        Task<string> DisplayAsync(string title, IEnumerable<KeyValuePair<string, string>> colorsWithNames, string cancelText = "Cancel", bool IsChecklistSelection = false);
    }

    public interface IErrorHandler
    {
        void HandleError(Exception exception);
    }

    /// <summary>
    /// A single migration step. `IMigrationManager` returns `MigrationResults` from running or
    /// checking migrations, and `IMigrations` supplies the steps.
    /// </summary>
    public interface IMigrationAction
    {
        int Version { get; }
        string Description { get; }
        Task RunMigration();
    } 

    public interface IMigrationManager 
    {
        Task<MigrationResults> RunMigrations();
        Task<MigrationResults> CheckForDataMigrationAsync();
    }


    public interface IMigrations
    {
        IEnumerable<IMigrationAction> MigrationActions { get; }
    }

    /// <summary>
    /// Callbacks raised per probe for signal strength, battery, connection state, temperature,
    /// button press and maximum temperature. `Probe_StatusChanged` receives the previous state, and
    /// its timer tag defaults to empty.
    /// </summary>
    public interface IProbeEventDelegate
    {
        bool IsProbeNotificationTranslationEnabled { get; }
        void Probe_RssiChanged(IDevice probe, int rssi);
        void Probe_BatteryLevel(IDevice probe, double percent);
        void Probe_StatusChanged(IDevice probe, ProbeState previousState, string connectionTimerTag = "");
        void Probe_TemperatureChanged(IDevice probe, Temperature temperature);
        void Probe_ButtonPressed(IDevice probe, Temperature temperature);
        void Probe_MaxTemperatureChanged(IDevice device, Temperature maxTemperature);
    }

    /// <summary>
    /// Progress is reported as begin, per-task updates keyed by name, then end with a success flag.
    /// </summary>
    public interface IProgressUpdateDelegate
    {
        string ProgressPercentage { get; set; }
        string ProgressStatus { get; set; }

        void RequestBegin(string message, string[] tasks);
        void RequestUpdate(string key, ProgressTaskStatus status, string message);
        void RequestEnd(bool success, string message);
    }

    public interface ISchedulable
    {
        int Id { get; }
        string Type { get; }
        string Identifier { get; }
        bool IsSchedulable { get; }
        DateTime? TriggerDate { get; }
        string Title { get; }
        string SubTitle { get; }
        string Body { get; }
        string ProductType { get; }
    }

    /// <summary>
    /// Only four distinct values exist. Every "not set" spelling, including `Unknown` and
    /// `notRecorded`, equals `InSpec` (0), so an unset value is indistinguishable from an in-spec
    /// one.
    /// </summary>
    public enum InSpecStatus
    {        
        InSpec,
        OutOfSpec,
        AboveSpec,
        BelowSpec,
        Valid = InSpec,
        NotSet = InSpec,
        Undefined = InSpec,
        Unset = InSpec,
        Unknown = InSpec,
        notRecorded = InSpec,
        /// <summary>
        /// Lower-case and descriptive aliases map onto the three out-of-spec values:
        /// `specViolationHot` is `AboveSpec` (2) and `specViolationCold` is `BelowSpec` (3).
        /// </summary>
        outOfSpec = OutOfSpec,
        AboveMax = AboveSpec,
        specViolationHot = AboveSpec,
        BelowMin = BelowSpec,
        specViolationCold = BelowSpec
    }

    public enum NetworkStatus
    {
        None,
        WiFi,
    }

    public enum NotificationImportance
    {
        None,
        Min,
        Low,
        Default,
        High,
        Max
    }

    /// <summary>
    /// Backed by a 16-bit short; values run from 0 (`Unknown`) to 10 (`MaxTemperatureCaptured`) by
    /// position.
    /// </summary>
    public enum NotificationType : short
    {
        Unknown,
        StatusChanged,
        InvalidSettings,
        InvalidCommand,
        ProbertiesReceived,
        SignalStrengthChanged,
        BatteryLevelChanged,
        TemperatureChanged,
        IRTemperatureChanged,
        ButtonPressed,
        MaxTemperatureCaptured
    }

    /// <summary>
    /// `Activated` equals `Disconnected` (2), `Available` equals `Disabled` (1) and `Ready` equals
    /// `Connected` (4).
    /// </summary>
    public enum ProbeState
    {
        Unknown,
        Disabled,
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Activated = Disconnected,
        Available = Disabled,
        Ready = Connected
    }

    public enum ProgressTaskStatus
    {
        Queued,
        Working,
        Done
    }

    /// <summary>
    /// Single-bit members can be combined. `IRTemperature`, `UnitFormat` and `ResetMax` overlap
    /// other bits: `0x0801` is `MaxTemperature` plus `DeviceName`, and `0x0802` is `MaxTemperature`
    /// plus `Manufacturer`. A flag test matches more than one member, so an exact equality test is
    /// needed to tell them apart.
    /// </summary>
    [Flags]
    public enum PropertyType
    {
        Unknown = 0x0000,
        DeviceName = 0x0001,
        Manufacturer = 0x0002,
        ModelNumber = 0x0004,
        SerialNumber = 0x0008,
        HardwareVersion = 0x0010,
        FirmwareVersion = 0x0020,
        SignalStrength = 0x0040,
        BatteryLevel = 0x0080,
        Temperature = 0x0100,
        IRTemperature = 0x0101,
        ButtonPressed = 0x0200,
        InstrumentSettings = 0x0400,
        MaxTemperature = 0x0800,
        UnitFormat = 0x0801,
        ResetMax = 0x0802
    }

    public enum TimedLogType
    {
        Cooling,
        Warming
    }

    /// <summary>
    /// The second group of names aliases the first by position; for example, `Error` equals
    /// `ReadingLow` (5) and `Completed` equals `ReadingOk` (6).
    /// </summary>
    public enum VisualProbeState
    {
        NoBluetooth,
        Initializing,
        NoProbesConnected,
        WaitingOnUser,
        ReadingHigh,
        ReadingLow,
        ReadingOk,
        Inactive = NoBluetooth,
        Pending = Initializing,
        Selected = NoProbesConnected,
        Current = WaitingOnUser,
        Taking = ReadingHigh,
        Error = ReadingLow,
        Completed = ReadingOk
    }
}

namespace AlnoVio.Core.Configurations.Bluetooth
{
    /// <summary>
    /// Values 0–9 by position; only names are compared, no wire codes are attached here.
    /// </summary>
    public enum Blue2Property
    {
        DeviceName,
        BatteryLevel,
        ManufacturerName,
        ModelNumber,
        SerialNumber,
        FirmwareRevision,
        TemperatureAscii,
        TemperatureFloat,
        MeasurementScale,
        MeasurementTiming
    }

    /// <summary>
    /// Byte command codes 0x00–0x05, with 0xFF for `Unknown`.
    /// </summary>
    public enum BlueThermCommand : byte
    {
        DoNothing = 0x00,
        GetInformation = 0x01,
        SetInformation = 0x02,
        ButtonPressed = 0x03,
        ReservedForETI = 0x04,
        ShuttingDown = 0x05,
        Unknown = 0xFF
    }

    /// <summary>
    /// Int-backed; its values line up numerically with `BlueThermCommand`: 0–5, and 255 for
    /// `Unknown`.
    /// </summary>
    public enum BlueThermEvent
    {
        NothingHappened,
        InformationReceived,
        InformationSent,
        ButtonPressed,
        ReservedForETI,
        ShuttingDown,
        Unknown = 0xFF
    }

    /// <summary>
    /// Members are sequential indices, not separate bits. Bitwise tests overlap: `0x0003` contains
    /// both `0x0001` and `0x0002`. Because `SerialNumber` is 0, `HasFlag(SerialNumber)` is true for
    /// any value.
    /// </summary>
    [Flags]
    public enum BlueThermProperty : ushort
    {
        SerialNumber = 0x0000,
        ProbeName = 0x0001,
        Sensor1Temperature = 0x0002,
        Sensor1HighLimit = 0x0003,
        Sensor1LowLimit = 0x0004,
        Sensor1Trim = 0x0005,
        Sensor2Temperature = 0x0006,
        Sensor2HighLimit = 0x0007,
        Sensor2LowLimit = 0x0008,
        Sensor2Trim = 0x0009,
        BatteryCondition = 0x000A,
        CalValue1 = 0x000B,
        CalValue2 = 0x000C,
        CalValue3 = 0x000D,
        FirmwareVersion = 0x000E,
        TypesAndUnits = 0x000F
    }

    /// <summary>
    /// Codes step by 0x10 and are int-backed. `ThermaPenBlueCommand` uses the same numbers.
    /// </summary>
    public enum DishTempBlueCommand
    {
        Unknown = 0x00,
        ReadTemperature = 0x10,
        Identify = 0x20,
        UseDefaults = 0x30,
        UseFactoryDefaults = 0x40        
    }

    public enum DishTempBlueProperty
    {
        DeviceName,
        Unnamed1,
        Unnamed2,
        Unnamed3,
        MaxTemp,
        CentralAddressResolution,
        UnitFormat,
        ResetMax,
    }

    /// <summary>
    /// Receives probe state updates. `OnBatteryLevelChanged` takes an optional `forceLog` that
    /// defaults to false.
    /// </summary>
    public interface IConfigurationDelegate
    {
        ProbeState Status { get; set; }
        int? SignalStrength { get; set; }
        double? BatteryLevel { get; set; }
        Temperature Temperature { get; set; }

        void OnSignalStrengthChanged(int rssi);
        void OnBatteryLevelChanged(double level, bool forceLog = false);
        void OnTemperatureChanged(Temperature temperature);
        void OnButtonPressed();
    }

    public interface IProbeConfiguration
    {
        Guid Id { get; set; }
        string Name { get; set; }
        string Address { get; set; }
        string Manufacturer { get; set; }
        string ModelNumber { get; set; }
        string SerialNumber { get; set; }
        string HardwareVersion { get; set; }
        string FirmwareVersion { get; set; }
    }

    /// <summary>
    /// Contract that GATT configurations such as `ThermaPenIRBlue` fulfil. Lookups from UUID to
    /// `PropertyType` or `NotificationType` come first, then per-property byte decoding.
    /// </summary>
    public interface IProbeConfigurationGatt : IProbeConfiguration
    {
        IConfigurationDelegateGatt Delegate { get; set; }

        IList<Guid> ServiceIdentifiers { get; }
        Guid DeviceInfoServiceId { get; }
        Guid BatteryServiceId { get; }
        Guid InstrumentSettingsServiceId { get; }
        Guid SecondaryTemperatureAccess { get; }
        Guid SecondaryTemperatureCharacteristic { get; }
        Guid FirmwareCharacteristicId { get; }
        Guid BatteryCharacteristicId { get; }
        Guid InstrumentSettingsCharacteristicId { get; }

        byte[] DefaultInstrumentSettings { get; }

        PropertyType PropertyTypeFor(Guid id);
        NotificationType NotificationFor(Guid id);
        ushort TranslateBatteryLevel(byte[] data);
        Temperature TranslateTemperature(byte[] data);
        /// <summary>
        /// `lastPropertyType` is the type of the previous report, so an implementation can react to
        /// repeats such as consecutive button presses.
        /// </summary>
        bool TranslateDidPressButton(byte[] data, PropertyType lastPropertyType);
        bool TranslateDidPressButtonWithTemperature(byte[] data, PropertyType lastPropertyType);
        string TranslateInstrumentSettings(byte[] data);
        bool ShouldCompareToDefaultInstrumentSettings();
        bool CompareToDefaultInstrumentSettings(byte[] data);
        string TranslateDishTempData(byte[] data);
    }

    /// <summary>
    /// Socket-based probes work through typed requests and responses built from a command code or
    /// raw bytes.
    /// </summary>
    public interface IProbeConfigurationSocket : IProbeConfiguration
    {
        IConfigurationDelegateSocket Delegate { get; set; }

        string Protocol { get; }
        Guid ServiceIdentifier { get; }

        IProbeRequest CreateRequest(CommandType command);
        IProbeResponse CreateResponse(byte[] data);
    }

    public interface IProbeRequest 
    {
        IDevice Device { get; }

        byte[] Serialize();
    } 

    public interface IProbeResponse
    {
        CommandType Command { get; }
        double BatteryLevel { get; }
        string FirmwareVersion { get; }
        Temperature Temperature { get; }
    }

    /// <summary>
    /// Values 0–9 by position.
    /// </summary>
    public enum P250Property
    {
        TemperatureMeasurement,
        IntermediateTemperature,
        BatteryLevel,
        ManufacturerName,
        ModelNumber,
        SerialNumber,
        HardwareRevision,
        FirmwareRevision,
        SoftwareRevision,
        SystemID
    }

    public enum ThermaPenBlueCommand
    {
        Unknown = 0x00,
        ReadTemperature = 0x10,
        Identify = 0x20,
        UseDefaults = 0x30,
        UseFactoryDefaults = 0x40
    }

    /// <summary>
    /// Declared with the same members in the same order as `ThermaPenIRBlueProperty`, so each name
    /// has the same number in both; for example, `BatteryLevel` is 5 and `Trim` is 26.
    /// </summary>
    public enum ThermaPenBlueProperty
    {
        DeviceName,
        Unnamed1,
        Unnamed2,
        Unnamed3,
        Unnamed4,
        BatteryLevel,
        Sensor1Reading,
        Sensor1Notify,
        Sensor2Reading,
        Sensor2Notify,
        CommandsNotifications1,
        CommandsNotifications2,
        Sensor1Settings,
        Sensor2Settings,
        InstrumentSettings,
        TrimSettings,
        ModelNumber,
        SerialNumber,
        FirmwareRevision,
        HardwareRevision,
        SoftwareRevision,
        ManufacturerName,
        Temperature,
        Commands,
        Settings,
        Instrument,
        Trim
    }

    /// <summary>
    /// Used as the value type of `ThermaPenIRBlue`'s characteristic dictionary. Its extension
    /// methods live in `ThermaPenIRBluePropertyExtension`.
    /// </summary>
    public enum ThermaPenIRBlueProperty
    {
        DeviceName,
        Unnamed1,
        Unnamed2,
        Unnamed3,
        Unnamed4,
        BatteryLevel,
        Sensor1Reading,
        Sensor1Notify,
        Sensor2Reading,
        Sensor2Notify,
        CommandsNotifications1,
        CommandsNotifications2,
        Sensor1Settings,
        Sensor2Settings,
        InstrumentSettings,
        TrimSettings,
        ModelNumber,
        SerialNumber,
        FirmwareRevision,
        HardwareRevision,
        SoftwareRevision,
        ManufacturerName,
        Temperature,
        Commands,
        Settings,
        Instrument,
        Trim
    }
}

namespace AlnoVio.Core.Contracts.Services
{
    /// <summary>
    /// Event signatures passing only the changed id or the authentication flags, so handlers must
    /// look up any further data themselves.
    /// </summary>
    public delegate void AssessmentLocationUpdated(int assessmentLocationId);
    public delegate void AssessmentUpdated(int assessmentId);
    public delegate void AuthenticationServiceChanged(bool authenticated, bool userOrAccountChanged);
}
