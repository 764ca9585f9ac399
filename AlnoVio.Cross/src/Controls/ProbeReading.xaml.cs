/*
 * Shows a live probe temperature in a Xamarin.Forms view, lets the user commit a reading, and
 * tracks which of possibly several such views owns probe input. Connect subscribes the view to the
 * Bluetooth service events and stores the delegate that supplies limits and receives the commit;
 * Disconnect or Dispose reverses both. A static weak reference names the one active view: every
 * handler except the max-temperature one returns early unless this instance is its target, and
 * construction, Update and Reset claim it. Readings flow through ShowTick onto the main thread,
 * and a probe button press commits once, setting Exiting until Reset.
 */
using System;
using System.Linq;
using AlnoVio.Core;
using AlnoVio.Core.Events;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.ViewModels;
using Plugin.Connectivity.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProbeReading : ContentView, ITemperatureView, IDisposable
    {
        #region Instance Vars
        private bool _isManuallyConnectingToProbe = false;

        readonly IBluetoothService Bluetooth;
        /// <summary>
        /// Set in the constructor and afterwards only by the status-changed handler; while false,
        /// OverallProbeState reports NoBluetooth whatever else holds.
        /// </summary>
        bool IsBluetoothAvailable { get; set; } = false;
        public bool IsDishTemp { get; set; }
        /// <summary>
        /// Set by Connect and cleared by Disconnect; while null, RangeValidation reports Valid,
        /// RangeDescription shows placeholders and commits go nowhere.
        /// </summary>
        ITemperatureViewDelegate Delegate;
        public IProbeSelectionDelegate ProbeSelectionDelegate { get; set; }
        public Temperature Value { get; set; }
        /// <summary>
        /// Latest maximum from the probe; kept across Reset and Disconnect, and read by GetMax and
        /// by dish-probe commits.
        /// </summary>
        public Temperature MaxValue { get; set; }
        /// <summary>
        /// Shows the probe-talking text until the first reading arrives.
        /// </summary>
        public string DisplayValue => Value?.As(Temperature.PreferredUnit).ToString() ?? AppResources.ProbeTalking;
        public bool Exiting { get; set; } = false;
        /// <summary>
        /// Both sides are converted to Fahrenheit before comparing, so limits and readings may use
        /// different units. The minimum is tested first: a 38°F reading against a 41°F minimum
        /// gives BelowMin, an 80°F reading against a 75°F maximum gives AboveMax, and a missing
        /// limit is not checked.
        /// </summary>
        public InSpecStatus RangeValidation
        {
            get
            {
                InSpecStatus results = InSpecStatus.Valid;

                if (Delegate == null || Value == null)
                {
                    return results;
                }

                if (Delegate?.Minimum != null && Value.As(TemperatureUnit.F).Degrees < Delegate?.Minimum?.As(TemperatureUnit.F).Degrees)
                {
                    results = InSpecStatus.BelowMin;
                }
                else if (Delegate?.Maximum != null && Value.As(TemperatureUnit.F).Degrees > Delegate?.Maximum?.As(TemperatureUnit.F).Degrees)
                {
                    results = InSpecStatus.AboveMax;
                }

                return results;
            }
        }

        /// <summary>
        /// Checks run in priority order: Bluetooth off wins, a committed reading (Exiting) then
        /// shows its range result, and otherwise the selected probe must be Ready to give
        /// WaitingOnUser. For example, Bluetooth on, Exiting set and 80°F against a 75°F maximum
        /// gives ReadingHigh.
        /// </summary>
        public VisualProbeState OverallProbeState
        {
            get
            {
                if (IsBluetoothAvailable == false)
                {
                    return VisualProbeState.NoBluetooth;
                }

                if (Exiting)
                {
                    switch (RangeValidation)
                    {
                        case InSpecStatus.AboveMax:
                            return VisualProbeState.ReadingHigh;
                        case InSpecStatus.BelowMin:
                            return VisualProbeState.ReadingLow;
                        case InSpecStatus.Valid:
                            return VisualProbeState.ReadingOk;
                    }
                }

                if (Bluetooth.SelectedProbe == null || Bluetooth.SelectedProbe.Status != ProbeState.Ready)
                {
                    return VisualProbeState.NoProbesConnected;
                }

                return VisualProbeState.WaitingOnUser;
            }
        }

        public string RangeDescription
        {
            get
            {
                string rangeDesc = AppResources.MissingTempLimitPlaceholder;
                // A missing limit shows the placeholder text, for example "<placeholder> - 75°F"
                // when only a maximum is set.
                string lowMin = Delegate?.Minimum?.As(Temperature.PreferredUnit)?.ToString() ?? rangeDesc;
                string highMax = Delegate?.Maximum?.As(Temperature.PreferredUnit)?.ToString() ?? rangeDesc;

                return string.Format(AppResources.AllowedValueRangeFormat, lowMin, highMax);
            }
        }

        /// <summary>
        /// The setter also raises CanManuallyConnectToProbe because that property reads this flag,
        /// keeping the connect button in step.
        /// </summary>
        public bool IsManuallyConnectingToProbe
        {
            get => _isManuallyConnectingToProbe;
            set
            {
                _isManuallyConnectingToProbe = value;

                OnPropertyChanged(nameof(IsManuallyConnectingToProbe));
                OnPropertyChanged(nameof(CanManuallyConnectToProbe));
            }
        }

        /// <summary>
        /// True only when no attempt is running, the service and selection delegate exist, and the
        /// selected probe is neither Ready nor Connecting. A null selected probe passes both tests,
        /// because null differs from Connecting, so the user can start a selection.
        /// </summary>
        public bool CanManuallyConnectToProbe
        {
            get
            {
                if (IsManuallyConnectingToProbe)
                {
                    return false;
                }

                if (Bluetooth == null)
                {
                    return false;
                }

                if (ProbeSelectionDelegate == null)
                {
                    return false;
                }

                return (Bluetooth.SelectedProbe == null || Bluetooth.SelectedProbe.Status != ProbeState.Ready) &&
                       Bluetooth.SelectedProbe?.Status != ProbeState.Connecting;
            }
        }

        /// <summary>
        /// Shared by all instances, so only one view reacts to probe events at a time; being weak,
        /// it does not keep a closed view alive, and a collected target counts as no active view.
        /// </summary>
        static System.WeakReference<ProbeReading> ActiveProbeReadingView;
        #endregion

        /// <summary>
        /// The resolved service is used at once for its status and probe list. The newest view
        /// replaces the static slot with a reference to itself, and binding to itself lets the XAML
        /// bind to the properties above.
        /// </summary>
        public ProbeReading()
        {
            Bluetooth = App.Resolve<IBluetoothService>();
            IsBluetoothAvailable = Bluetooth.Status != BluetoothServiceStatus.Off;
            IsDishTemp = false;
            Logging.Logger.Info($"Bluetooth status: {Bluetooth.Status}");
            Logging.Logger.Info($"Bluetooth active probes: {Bluetooth.ActivatedProbes.Count}");

            InitializeComponent();
            ActiveProbeReadingView = new WeakReference<ProbeReading>(this);
            BindingContext = this;
            OnPropertyChanged(nameof(CanManuallyConnectToProbe));
        }

        /// <summary>
        /// False when the slot is empty, cleared by Disconnect, or its view was collected;
        /// otherwise compares this instance with the slot's target.
        /// </summary>
        bool IsThisActiveProbeInput
        {
            get
            {
                if (ActiveProbeReadingView == null)
                {
                    return false;
                }

                if (ActiveProbeReadingView.TryGetTarget(out ProbeReading thisView) == false)
                {
                    return false;
                }

                return Equals(thisView);
            }
        }
        
        /// <summary>
        /// Subscribes every probe event and stores the source of limits and commits; it does not
        /// claim the active slot, so events still pass through IsThisActiveProbeInput.
        /// </summary>
        public void Connect(ITemperatureViewDelegate source)
        {
            Bluetooth.OnStatusChanged += Bluetooth_OnStatusChanged;
            Bluetooth.OnProbeDiscovered += Bluetooth_OnProbeDiscovered;
            Bluetooth.OnProbeStatusChanged += Bluetooth_OnProbeStatusChanged;
            Bluetooth.OnProbeTemperatureChanged += Bluetooth_OnProbeTemperatureChanged;
            Bluetooth.OnProbeMaxTemperatureChanged += Bluetooth_OnProbeMaxTemperatureChanged;
            Bluetooth.OnProbeButtonPressed += Bluetooth_OnProbeButtonPressed;
            Delegate = source;

            // A selected probe whose name contains this marker makes the commit use the tracked
            // maximum; Disconnect clears the flag again.
            if (Bluetooth.SelectedProbe?.Name != null && Bluetooth.SelectedProbe.Name.Contains("TMW012BT"))
            {
                IsDishTemp = true;
            }
        }

        public void Disconnect()
        {
            // Clears the shared slot only when this view owns it, so another view that holds it
            // keeps receiving probe events.
            if (IsThisActiveProbeInput)
            {
                ActiveProbeReadingView.SetTarget(null);
            }
            IsDishTemp = false;
            Bluetooth.OnStatusChanged -= Bluetooth_OnStatusChanged;
            Bluetooth.OnProbeDiscovered -= Bluetooth_OnProbeDiscovered;
            Bluetooth.OnProbeStatusChanged -= Bluetooth_OnProbeStatusChanged;
            Bluetooth.OnProbeTemperatureChanged -= Bluetooth_OnProbeTemperatureChanged;
            Bluetooth.OnProbeMaxTemperatureChanged -= Bluetooth_OnProbeMaxTemperatureChanged;
            Bluetooth.OnProbeButtonPressed -= Bluetooth_OnProbeButtonPressed;
            // With Delegate gone, RangeValidation returns Valid and RangeDescription falls back to
            // placeholders until the next Connect.
            Delegate = null;
        }

        void Bluetooth_OnStatusChanged(object service, BluetoothStatusChangedArgs args)
        {
            if (IsThisActiveProbeInput == false)
            {
                return;
            }

            // Availability comes from the event's new status rather than a fresh read of the
            // service, and Update republishes the state.
            IsBluetoothAvailable = args.NewStatus != BluetoothServiceStatus.Off;
            Update();
        }

        void Bluetooth_OnProbeDiscovered(object sender, KnownProbeEventArgs args)
        {
            if (IsThisActiveProbeInput == false)
            {
                return;
            }

            // Nothing is stored; the refresh re-evaluates OverallProbeState and
            // CanManuallyConnectToProbe against the service's current probes.
            Update();
        }

        void Bluetooth_OnProbeStatusChanged(object service, ProbeNotificationArgs args)
        {
            if (IsThisActiveProbeInput == false)
            {
                return;
            }

			Update();
        }

        void Bluetooth_OnProbeTemperatureChanged(object service, ProbeNotificationArgs<Temperature> args)
        {
            if (IsThisActiveProbeInput == false)
            {
                return;
            }

			// While not exiting, Value is set at once and ShowTick assigns it again on the main
			// thread with notifications; after a commit the shown value stays frozen.
			var temperature = args.Parameter;
			if (Exiting == false)
			{
				Value = temperature;
			}
			Logging.Logger.Info($"ProbeReading::Bluetooth_OnProbeTemperatureChanged: {temperature}");
			ShowTick(temperature);
        }

		/// <summary>
		/// Every subscribed ProbeReading records the max, but only the active one refreshes its
		/// display, and the live reading is left in place.
		/// </summary>
		void Bluetooth_OnProbeMaxTemperatureChanged(object service, ProbeNotificationArgs<Temperature> args)
		{
			var temperature = args.Parameter;
			MaxValue = temperature;
			Logging.Logger.Info($"ProbeReading::Bluetooth_OnProbeMaxTemperatureChanged: {temperature}");
			if (IsThisActiveProbeInput == false)
			{
				return;
			}
			// Only the refresh is marshalled to the main thread; MaxValue was already stored on
			// the event's thread.
			App.RunOnMainThread(() => Update());
		}

        void Bluetooth_OnProbeButtonPressed(object service, ProbeNotificationArgs<Temperature> args)
        {
            if (IsThisActiveProbeInput == false)
            {
                return;
            }

            Temperature temperature = args.Parameter;
            
            // A null reading commits nothing and leaves Exiting false, so the user can press the
            // button again after the alert.
            if (temperature == null)
            {
                Logging.Logger.Warn("Temp from probe button press is NULL - skipping save, alerting user...");
                IDialogService dialogService = ServiceLocator.Current.Resolve<IDialogService>();
                App.RunOnMainThread(async () =>
                {
                    await dialogService.DisplayAlertAsync(AppResources.InvalidProbeTemp, null, AppResources.OkButtonLabel);
                });
                return;
            }
            
            // closing=true makes this press the commit for the current reading.
            ShowTick(temperature, true);
        }

        /// <summary>
        /// Only the first call with closing=true commits. Exiting is checked again inside the
        /// main-thread block, so a reading queued before the commit cannot overwrite Value; every
        /// later call returns early until Reset clears Exiting.
        /// </summary>
        public void ShowTick(Temperature temperature, bool closing = false)
        {
            // Returning here avoids queueing main-thread work once a reading has been committed.
            if (Exiting)
            {
                return;
            }

            App.RunOnMainThread(() =>
            {
                if (Exiting)
                {
                    return;
                }

				Value = temperature;

                if (closing)
                {
                    // Set before Commit so any queued reading or second press stops at the checks
                    // above.
                    Exiting = true;
                    if (IsDishTemp)
                    {
                        // A dish probe commits the tracked maximum instead of the reading that
                        // came with the button press. If no max notification has arrived yet, the
                        // reading from the press is committed instead.
                        Delegate?.Commit(MaxValue ?? Value);
                    }
                    else
                    {
						Delegate?.Commit(Value);
                    }
                }
                // Update also reclaims the active slot for this view.
                Update();
            });
        }

        /// <summary>
        /// Null until a max notification has arrived; Reset does not clear it.
        /// </summary>
        public Temperature GetMax()
        {
            return MaxValue;
        }

        /// <summary>
        /// Raises a change for every derived property, since each depends on Value, Delegate,
        /// Exiting or the probe state. It then marks this view active, so calling ShowTick or Reset
        /// makes this view the one that receives probe events.
        /// </summary>
        void Update()
        {
            OnPropertyChanged(nameof(ProbeReading.Value));
            OnPropertyChanged(nameof(ProbeReading.DisplayValue));
            OnPropertyChanged(nameof(ProbeReading.OverallProbeState));
            OnPropertyChanged(nameof(ProbeReading.RangeDescription));
            OnPropertyChanged(nameof(ProbeReading.RangeValidation));
            OnPropertyChanged(nameof(ProbeReading.CanManuallyConnectToProbe));
            ActiveProbeReadingView.SetTarget(this);
        }

        /// <summary>
        /// Claims the slot and clears Exiting, so OverallProbeState leaves the Reading states and
        /// ShowTick accepts readings again; Value and MaxValue keep their last values.
        /// </summary>
        public void Reset()
        {
            ActiveProbeReadingView.SetTarget(this);
            Exiting = false;
            Update();
        }

        void OnConnectClicked(object sender, EventArgs e)
        {
            TryToConnectToFirstActiveProbe();
        }

        /// <summary>
        /// Setting IsManuallyConnectingToProbe first turns CanManuallyConnectToProbe false, so
        /// repeated clicks are ignored until the attempt ends. A selected GATT probe resets its
        /// connection synchronously, another selected probe disconnects and reconnects on a
        /// background task, a single activated probe is selected directly, and several make the
        /// delegate ask the user.
        /// </summary>
        void TryToConnectToFirstActiveProbe()
        {
            if (CanManuallyConnectToProbe)
            {
                IsManuallyConnectingToProbe = true;

                if (Bluetooth.SelectedProbe != null)
                {
                    if (Bluetooth.SelectedProbe.IsGattDevice)
                    {
                        ProbeGatt probe = (ProbeGatt)Bluetooth.SelectedProbe;
                        probe.ResetConnection();
                        IsManuallyConnectingToProbe = false;
                    }
                    else
                    {
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            try
                            {
                                Bluetooth.SelectedProbe.Disconnect(null);
                                Bluetooth.SelectedProbe.Connect(null);
                            }
                            finally
                            {
                                // The finally block clears the flag on the main thread even when
                                // Disconnect or Connect throws.
                                App.RunOnMainThread(() => IsManuallyConnectingToProbe = false);
                            }
                        });
                    }
                }
                else if (Bluetooth.ActivatedProbes.Count == 1)
                {
                    // ContinueWith clears the flag once the selection task completes, whether it
                    // succeeded or failed.
                    ProbeSelectionDelegate?.SetSelectedProbe(Bluetooth.ActivatedProbes.First()).ContinueWith((_) => IsManuallyConnectingToProbe = false);
                }
                else
                {
                    ProbeSelectionDelegate?.SelectProbe().ContinueWith((_) => IsManuallyConnectingToProbe = false);
                }
            }
        }

        /// <summary>
        /// Disposal only unsubscribes through Disconnect, which also clears the static slot when
        /// this view owns it.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
    }
}
