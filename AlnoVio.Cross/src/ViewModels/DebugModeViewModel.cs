/*
 * View model for a debug screen. Its only command logs an error and then throws a plain Exception
 * on purpose. The device, localisation and notification services are stored by the constructor and
 * not used by the code shown.
 */
using Autofac;
using AlnoVio.Core;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using System;
using System.Threading.Tasks;

namespace AlnoVio.Cross.ViewModels
{
    public class DebugModeViewModel : BaseViewModel
    {

        #region Instance Members

        private readonly IDeviceInfoService _deviceInfoService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private AsyncCommand _doubleListsCommand;

        #endregion

        #region Commands
        public AsyncCommand DoubleListsCommand
        {
            get
            {
                return _doubleListsCommand = _doubleListsCommand ?? new AsyncCommand(DoubleLists, this);
            }
        }

        #endregion

        public DebugModeViewModel(ISettingsService settings,
                                  IDeviceInfoService deviceInfoService,
                                  ILocalizationService localizationService,
                                  INotificationService notificationService) : base(settings)
        {
            _deviceInfoService = deviceInfoService;
            _localizationService = localizationService;
            _notificationService = notificationService;
        }

        /// <summary>
        /// Never completes normally. Because the method is async, the exception faults the returned
        /// task, and that fault reaches the DoubleListsCommand's AsyncCommand, which has this view
        /// model as its error handler.
        /// </summary>
        private async Task DoubleLists()
        {
            Logger.Error("Throwing test Crash for Crashlytics...");
            throw new Exception();
        }
    }
}
