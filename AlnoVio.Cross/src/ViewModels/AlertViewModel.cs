/*
 * Backs an alert dialog whose title and body start as fixed defaults. They are replaced either by
 * a sensor alert loaded by id from the message service or by text passed in directly. Updates run
 * on the main thread and are announced by property name so bound views refresh. The close command
 * raises OnCloseCompleted so the view can dismiss the dialog.
 */
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Models.PushNotification;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using System;
using System.Threading.Tasks;
namespace AlnoVio.Cross.ViewModels
{
    public class AlertViewModel : BaseViewModel
    {
        private readonly ISettingsService _settingsService;
        private readonly IMessageService _messageService;

        private static string DefaultTitle = "Sensor Alert";
        private static string DefaultBody = "View the Dashboard for Details!";

        private AsyncCommand _closeCommand;
        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public AsyncCommand CloseCommand => _closeCommand ?? (_closeCommand = new AsyncCommand(Close, this));

        public event CloseCompleted OnCloseCompleted;

        public AlertViewModel(ISettingsService settingsService, IMessageService messageService)
            : base(settingsService)
        {
            _settingsService = settingsService;
            _messageService = messageService;
        }

        public string SensorAlertTitle { get; set; } = DefaultTitle;
        public string SensorAlertBody {get; set; } = DefaultBody;

        /// <summary>
        /// The alert is read and then removed from the message service, so it is shown once. If
        /// either call throws, the error is logged. A failed removal after a successful read still
        /// shows that alert, while a failed read keeps the current title and body.
        /// </summary>
        public async void SetAlert(int id)
        {
            SensorAlertData alertData = null;
            try
            {
                Logger.Info($"******* {nameof(AlertViewModel)}.{nameof(SetAlert)}({id})");
                var sensorAlert = await _messageService.GetSensorAlert(id);
                alertData = sensorAlert;

                Logger.Info($"******* Cleanup {nameof(AlertViewModel)}.RemoveAlert({id})");
                await _messageService.RemoveSensorAlert(id);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }

            App.RunOnMainThread(() => {
                if (alertData != null)
                {
                    SensorAlertTitle = alertData.SensorAlertTitle;
                    SensorAlertBody = alertData.SensorAlertBody;

                    OnPropertyChanged("SensorAlertTitle");
                    OnPropertyChanged("SensorAlertBody");
                };
            });
        }

        /// <summary>
        /// A null or empty argument keeps the current text, so a caller can replace only the title
        /// or only the body.
        /// </summary>
        public async void SetAlert(string title, string body)
        {
            App.RunOnMainThread(() => {
                if (!string.IsNullOrEmpty(title))
                {
                    SensorAlertTitle = title;
                    OnPropertyChanged("SensorAlertTitle");
                }

                if (!string.IsNullOrEmpty(body))
                {
                    SensorAlertBody = body;
                    OnPropertyChanged("SensorAlertBody");
                }
            });
        }

        private async Task Close()
        {
            Logger.Info("Close Alert Dialog");
            OnCloseCompleted.Invoke(this, EventArgs.Empty);
        }
    }
}
