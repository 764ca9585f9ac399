using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Plugin.BluetoothLE;
using Xamarin.Essentials;
using Xamarin.Forms;
using AlnoVio.Core.Configurations.Bluetooth;
using AlnoVio.Core.Exceptions;
using AlnoVio.Logging;


namespace AlnoVio.Core.Models
{
	public class ProbeGatt : DeviceBase<IProbeConfigurationGatt>, IDevice, IDisposable, IConfigurationDelegateGatt, IConfigurationDelegate
	{
		private CompositeDisposable _disposals = new CompositeDisposable();
		private CompositeDisposable _characteristicDisposals = new CompositeDisposable();
		private IList<IGattCharacteristic> _characteristicRegistrations = new List<IGattCharacteristic>();
		private Plugin.BluetoothLE.IDevice _device;
		private PropertyType _lastPropertyType = PropertyType.Unknown;
		private Stopwatch _connectionTimer = new Stopwatch();
		private string _connectionTimerTag;
		private bool displayInstrumentSettings = true;
		private bool isWriting = false;
		private bool writeCompleted = false;

		public ProbeGatt(IProbeEventDelegate service, Plugin.BluetoothLE.IDevice device, IProbeConfigurationGatt config, ILogger logger) :
			base(service, config)
		{
			Configuration = config;
			if (Configuration != null)
			{
				Configuration.Delegate = this;
				Configuration.Id = device.Uuid;
				Configuration.Name = device.Name;
			}

			Logger = logger;
			_device = device;
			_device.WhenConnected()
				.Subscribe(OnDeviceConnected, OnBluetoothError)
				.DisposeWith(_disposals);

			_device.WhenDisconnected()
				.Subscribe(OnDeviceDisconnected, OnBluetoothDisconnectError)
				.DisposeWith(_disposals);

			_device.WhenAnyCharacteristicDiscovered()
				.Subscribe(OnCharacteristicDiscovered, OnBluetoothError)
				.DisposeWith(_disposals);

			// RSSI is polled every 3 seconds for the lifetime of the object, not only while
			// connected.
			_device.WhenReadRssiContinuously(TimeSpan.FromSeconds(3))
				.Subscribe((x) =>
				{
					SignalStrength = x;
				}, OnBluetoothError)
				.DisposeWith(_disposals);

			_device.WhenMtuChanged()
				.Subscribe((c) =>
                {
                    Logger.Info("MTU changed");
                }, OnBluetoothError)
                .DisposeWith(_disposals);

            _device.WhenStatusChanged()
                .Subscribe((c) =>
                {
                    Logger.Info("Status Changed");
                }, OnBluetoothError)
                .DisposeWith(_disposals);

			if (Configuration != null)
			{
				// On iOS, firmware and battery are read here, before any connection is made; other
				// platforms read them in OnDeviceConnected.
				if (Device.RuntimePlatform == Device.iOS)
				{
					_device.ReadCharacteristic(
						   Configuration.DeviceInfoServiceId,
						   Configuration.FirmwareCharacteristicId)
				   .Subscribe(c =>
				   {
					   string firmware = System.Text.Encoding.UTF8.GetString(c.Data);
					   this.OnFirmwareChanged(firmware);
				   }, OnBluetoothError)
				   .DisposeWith(this._disposals);

					_device.ReadCharacteristic(
						Configuration.BatteryServiceId,
						Configuration.BatteryCharacteristicId)
				  .Subscribe(c =>
				  {
					  // The battery value comes from the configuration's decoder; false is passed
					  // the same way at every call site in this class.
					  ushort battery = Configuration.TranslateBatteryLevel(c.Data);
					  this.OnBatteryLevelChanged(battery, false);
				  }, OnBluetoothError)
				  .DisposeWith(_disposals);
				}
			}
		}

		/// <summary>
		/// Clear disposes every subscription before the collections themselves are disposed. After
		/// this the object cannot add subscriptions again until EnsureConnected replaces the
		/// collections.
		/// </summary>
		public override void Dispose()
		{
			this._disposals.Clear();
			this._characteristicDisposals.Clear();
			this._disposals.Dispose();
			this._characteristicDisposals.Dispose();
			this._characteristicRegistrations.Clear();
			Logger.Info(Configuration.Name + " has been disposed.");
		}

		public override void ExecuteOnMainThread(Action action)
		{
		}

		public override bool Connect(object manager = null)
		{
			if (null == _device) return false;

			// A probe paired to the OS cannot be used here; the exception carries a message
			// telling the user to unpair it first.
			if (_device.PairingStatus == PairingStatus.Paired)
			{
				Logger.Warn(
					"Connecting " + Configuration.Name + "... " + Configuration.Name +
					" is an LE probe and paired to the OS - Connection canceled. Unpair from OS to connect.");
				throw new ProbeGattPairedToOsException(Configuration.Name + " must be unpaired from OS to connect.");
			}

			// The timer is restarted with a new tag for every attempt, so connection times from
			// different attempts are never mixed.
			_connectionTimer.Reset();
			_connectionTimerTag = Guid.NewGuid().ToString();
			_connectionTimer.Start();
			Logger.Info("Connecting " + Configuration.Name + " (timer tag: " + this._connectionTimerTag + ")...");

			if (_device.Name.Contains("TMW012BT"))
			{
				byte[] _brirevan_mtu_request = System.Text.Encoding.ASCII.GetBytes("PO");
			}

			_device.Connect();
			this.SetStatus(ProbeState.Connecting);
			return true;
		}
		public override bool Disconnect(object manager = null)
		{
			// With no device present, the object is disposed and reports failure.
			if (_device == null)
			{
				Dispose();
				return false;
			}
			Logger.Info("Disconnecting " + Configuration.Name + "...");
			if (_device.Name.Contains("TMW012BT"))
			{
				byte[] _brirevan_mtu_request = System.Text.Encoding.ASCII.GetBytes("PD");
				// Dropping these registrations lets OnCharacteristicDiscovered register the
				// characteristics again on the next connection.
				_characteristicDisposals.Clear();
                _characteristicRegistrations.Clear();  // Needed to keep re-connections working
            }
            _device.CancelConnection();
			// SetStatus is skipped when the status is already Disconnected, so a repeat call
			// raises no second change.
			if (Status != ProbeState.Disconnected)
			{
				this.SetStatus(ProbeState.Disconnected);
			}
			return true;
		}

		public override bool Start()
		{
			return true;
		}

		/// <summary>
		/// Stop only clears the timer and stops the mapped characteristics; the device connection
		/// is left open.
		/// </summary>
		public override void Stop()
		{
			_connectionTimer.Stop();
			_connectionTimer.Reset();
			_connectionTimerTag = string.Empty;
			foreach (ICharacteristic characteristic in PropertyMap.Values)
			{
				characteristic.Stop();
			}
		}

		public override void EnsureConnected()
		{
			// Dispose marks both collections disposed, which is what this detects. New collections
			// and the device connection subscriptions must be created before Connect.
			if (_disposals.IsDisposed || _characteristicDisposals.IsDisposed)
			{
				Logger.Info(Configuration.Name + " connection has gone stale and is disposing and reconnecting...");
				this.Dispose();
				_disposals = new CompositeDisposable();
				_characteristicDisposals = new CompositeDisposable();
				_characteristicRegistrations = new List<IGattCharacteristic>();
				_device.WhenConnected()
					.Subscribe(OnDeviceConnected, OnBluetoothError)
					.DisposeWith(_disposals);
				_device.WhenDisconnected()
					.Subscribe(OnDeviceDisconnected, OnBluetoothDisconnectError)
					.DisposeWith(_disposals);
				_device.WhenAnyCharacteristicDiscovered()
					.Subscribe(OnCharacteristicDiscovered, OnBluetoothError)
					.DisposeWith(_disposals);
				_device.WhenReadRssiContinuously(TimeSpan.FromSeconds(3))
					.Subscribe((x) => { SignalStrength = x; }, OnBluetoothError)
					.DisposeWith(_disposals);
				try
				{
					this.Connect();
				}
				catch (ProbeGattPairedToOsException)
				{
					// No need to record exception here - Device is paired to OS.
					// Connect() will alert user to unpair from OS to connect.
				}
			}
		}

		private void OnDeviceConnected(Plugin.BluetoothLE.IDevice device)
		{
			// If we're already connected, the timer will be constantly running
			// so bail out to avoid sketchy logging
			if (this.Status == ProbeState.Connected)
			{
				_connectionTimer.Stop();
				_connectionTimer.Reset();
				_connectionTimerTag = string.Empty;
			}
			else
			{
				// When the timer is not running, the connect event came without a Connect call
				// from this class, so no duration is logged.
				if (_connectionTimer?.IsRunning ?? false)
				{
					_connectionTimer.Stop();
					TimeSpan connectionTime = _connectionTimer.Elapsed;
					Logger.Info(device.Name + " connected in " + connectionTime.ToString("g") + " (timer tag: " + this._connectionTimerTag + ")");
				}
				else
				{
					Logger.Info(device.Name + " connected (connection was initiated by probe)");
				}

				// The timer tag is passed with the status and cleared afterwards, so one Connect
				// call is reported under one tag.
				this.SetStatus(ProbeState.Connected, _connectionTimerTag);
				_connectionTimer.Reset();
				_connectionTimerTag = string.Empty;

				if (Configuration != null)
				{
					// On UWP and Android, firmware and battery are read after each connect. On iOS
					// they are read once, in the constructor.
					if (Device.RuntimePlatform == Device.UWP || Device.RuntimePlatform == Device.Android)
					{
						device.ReadCharacteristic(
							   Configuration.DeviceInfoServiceId,
							   Configuration.FirmwareCharacteristicId)
					   .Subscribe(c =>
					   {
						   string firmware = System.Text.Encoding.UTF8.GetString(c.Data);
						   OnFirmwareChanged(firmware);
					   }, OnBluetoothError)
					   .DisposeWith(this._disposals);

						device.ReadCharacteristic(
							   Configuration.BatteryServiceId,
							   Configuration.BatteryCharacteristicId)
						  .Subscribe(c =>
						  {
							  ushort battery = Configuration.TranslateBatteryLevel(c.Data);
							  this.OnBatteryLevelChanged(battery, false);

						  }, OnBluetoothError)
						  .DisposeWith(_disposals);
					}
				}

				// AS-1082 Need to register the notifications to the secondary streaming characteristic
				if (_device.Name.Contains("TMW012BT"))
				{
					Logger.Info("DishTemp Blue found on connect - requesting MTU increase");

					// DishTemp Blue comes from the bluetooth out of the box with
					// this request made to the telemetry characteristic but when 
					// you go from disconnected to connected the per bluetooth specs you have to 
					// re-request it each time you connect.
					byte[] _brirevan_reset_instrument_settings = System.Text.Encoding.ASCII.GetBytes("RD");
					WriteToCharacteristic(_brirevan_reset_instrument_settings);

					// The characteristic is kept even if it cannot notify, so it can still be read
					// later.
					_device.GetCharacteristicsForService(Configuration.SecondaryTemperatureAccess)
						.Subscribe((characteristic) =>
						{
							PropertyType type = Configuration.PropertyTypeFor(characteristic.Uuid);
							if (type == PropertyType.MaxTemperature && characteristic.CanRead() && !_characteristicRegistrations.Any(x => x.Uuid == characteristic.Uuid))
							{
								Logger.Info(String.Format("Notify Enabled for characteristic: {0} for property type: {1}", characteristic.Uuid.ToString(), type.ToString()));
								characteristic
									.WhenNotificationReceived()
									.Subscribe(OnDishTempDataReceived, OnBluetoothError)
									.DisposeWith(this._characteristicDisposals);
							}
							// Even if we don't set up the notification, need it below to get the data via characteristic read...
							_characteristicRegistrations.Add(characteristic);
						}, OnBluetoothError);
				}

			}
		}

		private void OnDeviceDisconnected(Plugin.BluetoothLE.IDevice device)
		{
			// Per-connection subscriptions and registrations are dropped here so the next
			// connection registers everything again.
			_characteristicDisposals.Clear();
			_characteristicRegistrations.Clear();  // Needed to keep re-connections working
			// Only a connected probe moves to Disconnected, so a failed attempt does not overwrite
			// the Connecting status.
			if (Status == ProbeState.Connected)
			{
			   SetStatus(ProbeState.Disconnected);
			}
   		}

		private void OnCharacteristicDiscovered(IGattCharacteristic characteristic)
		{
			PropertyType type = Configuration.PropertyTypeFor(characteristic.Uuid);
			// This is reset on every discovery, so the settings are logged once for each
			// connection rather than once per object.
			displayInstrumentSettings = true;

			/// HACK for APPENG-673 - iOS Issue where it may subscribe to the same characteristic twice. 
			if (_characteristicRegistrations.Any(x => x.Uuid == characteristic.Uuid))
            {
				return;
            }

			if (type != PropertyType.Unknown && characteristic.CanNotify() && !characteristic.IsNotifying)
			{
				Logger.Info(String.Format("Registering for {0} notifications from {1}...", type, ToString()));

				characteristic
					.RegisterAndNotify(true)
					.Subscribe(OnCharacteristicNotificationResult, OnBluetoothError)
					.DisposeWith(this._characteristicDisposals);
				_characteristicRegistrations.Add(characteristic);
			}

			// If this device has instument settings, we need to evaluate them and log
			if (type == PropertyType.InstrumentSettings && characteristic.CanRead())
			{
				if (Configuration.ShouldCompareToDefaultInstrumentSettings() == true)
				{
					// Settings are polled every 10 seconds for as long as the connection lasts.
					// When they differ from the defaults, the defaults are written back, and that
					// repeats on each poll until the read matches.
					characteristic.ReadInterval(TimeSpan.FromSeconds(10))
						.Subscribe((r) =>
						{
							if (displayInstrumentSettings == true)
							{
								displayInstrumentSettings = false;  // Only display once per connection
								string instrumentSettings = Configuration.TranslateInstrumentSettings(r.Data);
								Logger.Info("..... " + Configuration.Name + " Instrument Settings: " + instrumentSettings);
							}
							// Note: this comparison is to validate the instrument settings on sensors that have
							// changeable instrument settings like the external chart probe.  On devices that
							// have settings that dont elect to be changed (the iRProbe and TheProbe2) we will 
							// always use the default settings.  If the desire is for more profiles than what the 
							// device suppports, another note exists in the iOS and Android profile.csv file about
							// how and where to change it to achieve the desired behavior.
							if (Configuration.CompareToDefaultInstrumentSettings(r.Data) == false)
							{
								string expectedInstrumentSettings = Configuration.TranslateInstrumentSettings(r.Data);
								Logger.Info("..... " + Configuration.Name + " Instrument settings: " + expectedInstrumentSettings + " have changed! Writing default instrument settings.");
								this.ResetProbeToDefault();
							}
						}, OnBluetoothError)
						.DisposeWith(this._characteristicDisposals);
				}
				else
				{
					characteristic.Read()
						.Subscribe(OnCharacteristicNotificationResult, OnBluetoothError)
						.DisposeWith(this._characteristicDisposals);
				}
				// Even if we don't set up the notification, need it below to get the data via characteristic read...
				_characteristicRegistrations.Add(characteristic);
			}
		}

		private void OnCharacteristicNotificationResult(CharacteristicGattResult result)
		{
			// Translation is gated by the delegate setting, but TMW012BT devices are always
			// translated.
			if (Delegate.IsProbeNotificationTranslationEnabled == true || _device.Name.Contains("TMW012BT"))  // iRProbe haz cutoff...
			{
				Translate(result.Characteristic.Uuid, result.Data);
			}
		}

		private void OnBluetoothError(Exception exception)
		{
			// Errors whose message contains "task" are not logged; cancelled operations surface
			// this way during normal disconnects.
			if (exception.Message.Contains("task") == false)
			{
				Logger.Error("Error occurred in bluetooth observerable sequence: " + exception.Message);
			}
			isWriting = false;
		}

		private void OnBluetoothDisconnectError(Exception exception)
		{
			// Unless there's an error, disconnect notifications always ends up
			// here... Only log it for us to know what type of notification we
			// receive but don't treat is as an an error...
			Logger.Debug("Bluetooth Callback: " + exception.Message);
		}

		private void Translate(Guid sourceId, byte[] data)
		{
			PropertyType propertyType = this.Configuration.PropertyTypeFor(sourceId);
			if (propertyType == PropertyType.Unknown)
			{
				// Unknown packets still overwrite the last type, so the next button check sees
				// Unknown rather than the earlier type, and Touch is not called for them.
				this._lastPropertyType = propertyType;
				return;
			}
			if (propertyType == PropertyType.BatteryLevel)
			{
				ushort battery = this.Configuration.TranslateBatteryLevel(data);
				OnBatteryLevelChanged(battery, false);
			}
			if (propertyType == PropertyType.InstrumentSettings)
			{
				string instrumentSettings = this.Configuration.TranslateInstrumentSettings(data);
			}
			if (propertyType == PropertyType.Temperature)
			{
				// The button decision takes the previous property type, so _lastPropertyType must
				// only be updated at the end of Translate, after all decoding is done.
				bool didPressButtonWithTemperature = this.Configuration.TranslateDidPressButtonWithTemperature(data, this._lastPropertyType);
				Temperature temperature = this.Configuration.TranslateTemperature(data);
				if (temperature != null)
				{
					Temperature = temperature;
					Delegate.Probe_TemperatureChanged(this, Temperature);
					if (didPressButtonWithTemperature)
					{
						Delegate.Probe_ButtonPressed(this, Temperature);
					}
				}
			}

			if (propertyType == PropertyType.IRTemperature)
			{
				bool didPressButtonWithTemperature = this.Configuration.TranslateDidPressButtonWithTemperature(data, this._lastPropertyType);
				Temperature temperature = this.Configuration.TranslateTemperature(data);
				if (temperature != null)
				{
					Temperature = temperature;
					Delegate.Probe_TemperatureChanged(this, Temperature);
					if (didPressButtonWithTemperature)
					{
						Delegate.Probe_ButtonPressed(this, Temperature);
					}
				}
			}

			if (propertyType == PropertyType.MaxTemperature)
			{
				string probeData = this.Configuration.TranslateDishTempData(data);
				Logger.Info("Probe Data Raw: " + probeData);

				// We're expecting three segments for the DishTemp Blue - All other proes just need max 
				// Format is "actual_reading,max_temp,unit_char"
				List<string> segments = probeData?.Split(',')?.ToList();
				// A well-formed record has at least three fields, "actual,max,unit", for example
				// "71.2,74.5,C" gives a max of 74.5 Celsius. Any unit other than exactly "C" is
				// treated as Fahrenheit.
				if (segments != null && segments.Count > 2 && segments[2] != null && segments[1] != null && double.TryParse(segments[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double maxValue))
				{
					TemperatureUnit unit = segments[2] == "C" ? TemperatureUnit.Celsius : TemperatureUnit.Fahrenheit;

					// This is the second (max) stream
					MaxTemperature = new Temperature(maxValue, unit);
					Delegate.Probe_MaxTemperatureChanged(this, MaxTemperature);
				}
				else
				{
					// On the rare occasion where we're not getting clean results from the device, we need to retry
					Logger.Warn($"DishTemp Raw Data is mal-formed: Size=> {segments?.Count}");
					foreach (string segment in segments ?? new List<string>())
					{
						Logger.Warn("Data Segment: " + segment?.ToString());
					}
					// We are most-likely getting an empty line (or two) - rare occurrence but we can retry...
					Logger.Warn("Treating Data as Secondary Stream a la IR PRobe...");
					// A malformed record is decoded again as a plain temperature packet. Any
					// exception is logged and swallowed so one bad notification does not end the
					// subscription.
					try
					{
						bool didPressButtonWithTemperature = this.Configuration.TranslateDidPressButtonWithTemperature(data, this._lastPropertyType);
						Temperature temperature = this.Configuration.TranslateTemperature(data);
						if (probeData != null && temperature != null)
						{
							Temperature = temperature;
							Delegate.Probe_TemperatureChanged(this, Temperature);
							if (didPressButtonWithTemperature)
							{
								Delegate.Probe_ButtonPressed(this, Temperature);
							}
						}
					}
					catch (Exception e)
					{
						Logger.Error($"Issue encoutnered converting IR-style temperature stream: {e}");
					}
				}
			}

			if (propertyType == PropertyType.ButtonPressed)
			{
				// A button packet that the configuration does not report as a press returns early,
				// so it neither calls Touch nor updates _lastPropertyType.
				if (this.Configuration.TranslateDidPressButton(data, this._lastPropertyType) == false)
				{
					return;
				}

				Temperature temperature = this.Configuration.TranslateTemperature(data);
				if (temperature != null)
				{
					Temperature = temperature;
					Delegate.Probe_TemperatureChanged(this, Temperature);
				}
				// The press is raised even when no temperature decodes, carrying the last known
				// Temperature.
				Delegate.Probe_ButtonPressed(this, Temperature);
			}

			this.Touch();
			this._lastPropertyType = propertyType;
		}

		private void ResetProbeToDefault()
		{
			// Defaults are written only to a connected device whose configuration opts into the
			// comparison, and only to settings characteristics that allow write-without-response.
			if (Configuration != null &&
				Configuration.ShouldCompareToDefaultInstrumentSettings() == true &&
				_device?.IsConnected() == true)
			{
				this._device.GetCharacteristicsForService(this.Configuration.InstrumentSettingsServiceId)
					.Subscribe((characteristic) =>
					{
						PropertyType type = Configuration.PropertyTypeFor(characteristic.Uuid);
						if (type == PropertyType.InstrumentSettings && characteristic.CanWriteWithoutResponse())
						{
							Logger.Info(String.Format("Attempting to write to characteristic: {0} for property type: {1}", characteristic.Uuid.ToString(), type.ToString()));
							characteristic.WriteWithoutResponse(Configuration.DefaultInstrumentSettings)
							.Subscribe((r) =>
							{
								Logger.Info("WriteWithoutResponse to characteristic completed. " + Configuration.Name + " Instrument Settings Response: " + Configuration.TranslateInstrumentSettings(r.Data));

							}, OnBluetoothError);
						}
					}, OnBluetoothError);
			}
		}

		private void OnDishTempDataReceived(CharacteristicGattResult result)
		{
			Translate(result.Characteristic.Uuid, result.Data);
		}

        public override bool IsDishTempWriting()
        {
            return isWriting;
        }

		public override async void WriteToCharacteristic(byte[] command)
		{
			if (command == null)
			{
				return;
			}

			Logger.Info("Writing Command [" + System.Text.Encoding.ASCII.GetString(command) + "] to device... ");
			try
			{
				// Only one command is in flight at a time: a second call while isWriting is set is
				// dropped without a retry. The flag is cleared in each command's finally block and
				// by OnBluetoothError, so a failed sequence does not leave writes blocked.
				if (!isWriting && _device != null && _device.Name.Contains("TMW012BT"))
				{
					isWriting = true;
					writeCompleted = false;
					_device.GetCharacteristicsForService(Configuration.SecondaryTemperatureAccess)
						.Subscribe(async (characteristic) =>
						{
							if (characteristic == null)
							{
								return;
							}

							PropertyType type = Configuration.PropertyTypeFor(characteristic.Uuid);
							bool isSecondaryStream = false;
							try
							{
								// The secondary-stream check also opens a reliable write
								// transaction as a probe; if the platform stack throws here, the
								// exception is logged and the characteristic is skipped rather
								// than failing the whole write.
								isSecondaryStream = type == PropertyType.MaxTemperature && _device?.BeginReliableWriteTransaction() != null;
							}
							catch (Exception e)
							{
								Logger.Info($"Failure in BT stack detected: {e}");
							}

							if (!isSecondaryStream)
							{
								return;
							}

							/// Only a portion of the java samples provided to de-bug this issue actually
							/// need this transaction, so we do things a bit differently in here than if we 
							/// were in any other area of the code...
							if (System.Text.Encoding.ASCII.GetString(command) == "RD")
							{
								try
								{
									using (var transaction = _device.BeginReliableWriteTransaction())
									{
										if (transaction == null)
										{
											return;
										}

										Logger.Info("Atempting Configuration for DishTemp Blue...");
										// The MTU request comes before the write because
										// notification payloads on this characteristic carry a
										// comma-separated text record that can exceed the default
										// MTU.
										await _device.RequestMtu(512);
										/// Not sure an ackknowledgement write here is even supported by the TMW-012 so we ignore this 
										await transaction.Write(characteristic, command);
										// Notifications are enabled inside the transaction, before
										// Commit. The subscription is added to
										// _characteristicDisposals so that a disconnect, which
										// clears that collection, tears it down.
										await characteristic.EnableNotifications(true);
										if (!_characteristicRegistrations.Any(x => x.Uuid == characteristic.Uuid))
										{
											characteristic
												.WhenNotificationReceived()
												.Subscribe(OnDishTempDataReceived, OnBluetoothError)
												.DisposeWith(this._characteristicDisposals);
											_characteristicRegistrations.Add(characteristic);
										}

										// writeCompleted is set only after Commit returns. A
										// failure at any earlier await skips it and falls to the
										// catch blocks.
										await transaction.Commit();

										writeCompleted = true;
										Logger.Info(" DishTemp Blue Configuration Completed for " + this.Configuration.Name);
									}
								}
								catch (BleException x)
								{
									Logger.Info($"Write Failure: {x}");
								}
								catch (GattReliableWriteTransactionException x)
								{
									Logger.Info($"Error with Reliable Write Transaction: {x}");
								}
								catch (TaskCanceledException x)
								{
									Logger.Info($"Task Canceled by device unexpectedly: {x}");
								}
								catch (Exception x)
								{
									Logger.Info($"BT Error: {x}");
								}
								finally
								{
									isWriting = false;
								}
							}
							else if (System.Text.Encoding.ASCII.GetString(command) == "PD")
							{
								try
								{
									using (var transaction = _device.BeginReliableWriteTransaction())
									{
										if (transaction == null)
										{
											return;
										}

										Logger.Info("Atempting Powerdown for DishTemp Blue...");
										/// Not sure an ackknowledgement write here is even supported by the TMW-012 so we ignore this 
										await transaction.Write(characteristic, command);
										/// This is a single-use per ble connection command so doing config this way, as notify events dont require it...
										/// Unsure of BULE TOOTH spec to follow here but since it's one-time-use, it doesn't impact anything if off...
										await characteristic.EnableNotifications(false);
										await transaction.Commit();
										writeCompleted = true;
										Logger.Info(" DishTemp Blue Configuration Completed for " + this.Configuration.Name);
									}
								}
								catch (BleException x)
								{
									Logger.Info($"Write Failure: {x}");
								}
								catch (GattReliableWriteTransactionException x)
								{
									Logger.Info($"Error with Reliable Write Transaction: {x}");
								}
								catch (TaskCanceledException x)
								{
									Logger.Info($"Task Canceled by device unexpectedly: {x}");
								}
								catch (Exception x)
								{
									Logger.Info($"BT Error: {x}");
								}
								finally
								{
									isWriting = false;
								}
							}
							else if (System.Text.Encoding.ASCII.GetString(command) == "PO")
							{
								try
								{
									using (var transaction = _device.BeginReliableWriteTransaction())
									{
										if (transaction == null)
										{
											return;
										}

										Logger.Info("Atempting PowerOn for DishTemp Blue...");
										/// Not sure an ackknowledgement write here is even supported by the TMW-012 so we ignore this 
										await transaction.Write(characteristic, command);
										/// Dont find this required but matches spec
										await transaction.Commit();
										writeCompleted = true;
										Logger.Info(" DishTemp Blue Configuration Completed for " + this.Configuration.Name);
									}
								}
								catch (BleException x)
								{
									Logger.Info($"Write Failure: {x}");
								}
								catch (GattReliableWriteTransactionException x)
								{
									Logger.Info($"Error with Reliable Write Transaction: {x}");
								}
								catch (TaskCanceledException x)
								{
									Logger.Info($"Task Canceled by device unexpectedly: {x}");
								}
								catch (Exception x)
								{
									Logger.Info($"BT Error: {x}");
								}
								finally
								{
									isWriting = false;
								}
							}
						}, OnBluetoothError);
				}
			}
			catch (GattReliableWriteTransactionException x)
			{
				Logger.Info($"Transaction Error!: {x}");
				isWriting = false;
			}
			catch (Exception x)
			{
				Logger.Info($"BlueTooth Task Error!: {x}");
				isWriting = false;
			}
		}

		/// <summary>
		/// The existing connection is cancelled before reconnecting; a failure in either step is
		/// logged, not thrown.
		/// </summary>
		public void ResetConnection()
		{
			Logger.Info("Resetting " + Configuration.Name + " connection...");
			try
			{
				_device.CancelConnection();
				this._device.Connect();
				this.SetStatus(ProbeState.Connecting);
			}
			catch (Exception e)
			{
				Logger.Error("Resetting " + Configuration.Name + " failed - " + e.Message);
			}
		}
	}
}
