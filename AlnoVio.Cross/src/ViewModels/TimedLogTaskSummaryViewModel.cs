/*
 * Prepares display text for one timed log task: a localized name, the product type, the completion
 * time, and the target temperature converted from Fahrenheit to the requested unit. It also tracks
 * whether the task is active at a given time, allowing an optional start buffer in minutes. After
 * construction only IsActive changes, through Refresh. The other strings keep the values computed
 * when the object was built.
 */
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Services;
using System;
using System.Linq;

namespace AlnoVio.Cross.ViewModels
{
	public class TimedLogTaskSummaryViewModel
	{
		public TimedLogTask CurrentTask { get; private set; }
		public string DisplayName { get; set; }
		public string ProductType { get; set; }
		/// <summary>
		/// A null ProductType formats the resource with an empty string instead.
		/// </summary>
		public string ProductTypeFull => ProductType == null ? string.Format(AppResources.ProductTypeFull, "") : string.Format(AppResources.ProductTypeFull, ProductType); 
		public string CompletionSummary { get; set; }
		public string TemperatureSummary { get; set; }
		public bool IsActive { get; set; }
        public int ActiveStartBufferMinutes { get; set; }
		private System.Collections.Generic.IEnumerable<LocalTimedLogName> _localTimedLogNames;
		private IRensaZaDatabase db;
		private ILocalizationService localizationService;

		public TimedLogTaskSummaryViewModel(TimedLogTask task, DateTime time, TemperatureUnit unit, int activeStartBufferMinutes = 0)
		{
            localizationService = ServiceLocator.Current.Resolve<ILocalizationService>();
            db = ServiceLocator.Current?.Resolve<IRensaZaDatabase>();
            CurrentTask = task;
			ActiveStartBufferMinutes = activeStartBufferMinutes;
			DisplayName = LocalizeName(task) ?? task?.Name;
			ProductType = task?.ProductType;

			CompletionSummary = string.Format(AppResources.TimedLogCompletionSummary, task?.TriggerTime);
			var temperature = new Temperature(task.TargetTemperature, TemperatureUnit.Fahrenheit).As(unit);
			TemperatureSummary = string.Format(AppResources.TimedLogTargetTemperatureSummary, temperature);
			IsActive = task.IsActive(time, ActiveStartBufferMinutes);
		}
		
		public void Refresh(DateTime time)
		{
			IsActive = CurrentTask.IsActive(time, ActiveStartBufferMinutes);
		}

		/// <summary>
		/// Looks up the task's definition among locally stored names for the current data locale,
		/// then for "en", and writes any name found back to task.Name. With no stored names, the
		/// task's own name is returned. When names exist but neither locale matches, null is
		/// returned and the constructor falls back to task?.Name.
		/// </summary>
		public string LocalizeName(TimedLogTask task)
		{
			if (task == null)
				return null;

			string res = task.Name;

			_localTimedLogNames = db.LocalTimedLogNames.GetAll();
			if (task != null && _localTimedLogNames?.Any() == true)
			{
				res = _localTimedLogNames?.FirstOrDefault(x => x.TimedLogDefinitionId == task.TimedLogDefinitionId && x.Locale == this.localizationService?.DataLocale)?.Value;

				if (string.IsNullOrEmpty(res))
				{
					res = _localTimedLogNames?.FirstOrDefault(x => x.TimedLogDefinitionId == task.TimedLogDefinitionId && x.Locale == "en")?.Value;
					if (!string.IsNullOrEmpty(res))
					{
						task.Name = res;
					}
				}
				else
				{
					task.Name = res;
				}
			}

			return res;
		}
	}
}
