/*
 * Data models for checklists stored with SQLite: the checklist itself, a registry entry from which
 * its alerts are scheduled, and a completion status record. Checklist and registry both expose the
 * schedulable members and derive dates from an attached interval. That interval is not stored and
 * must be set after loading. The registry also reads its start date and name from an attached base
 * checklist.
 */
using System;
using System.Collections.Generic;

using SQLite;
using AlnoVio.Core.Data;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Logging;

namespace AlnoVio.Core.Models
{
	public class Checklist : EntityBase, ISchedulable
	{
		public string Name { get; set; }
		public string FilterCategoryId { get; set; }
		public string FilterCategory { get; set; }
		public int CategoryPosition { get; set; }

		[Indexed]
		public int DefinitionId { get; set; }
		public int IntervalId { get; set; }
		/// <summary>
		/// Without an attached interval, DueDate, GetAlertDate and TriggerDate are null, and
		/// IsActive, IsFuture, IsPast and IsSchedulable are false.
		/// </summary>
		[Ignore]
		public ChecklistInterval Interval { get; set; }


		public DateTime StartDate { get; set; }
		public DateTime? CompletedDateTime { get; set; }
		public DateTime? DueDate { get { return Interval?.GetEndDate(StartDate); } }
		public int Location { get; set; }
		public bool IsHidden { get; set; }

		[Ignore]
		public IList<ChecklistItem> Items { get; set; }

		// Function to determine if a checklist falls within a given day
		public bool IsActive(DateTime target) => Interval?.Matches(StartDate, target) ?? false;

		/// <summary>
		/// Unlike IsActive, these ask the interval about the target alone, without StartDate.
		/// </summary>
		public bool IsFuture(DateTime target) => Interval?.IsFuture(target) ?? false;

		public bool IsPast(DateTime target) => Interval?.IsPast(target) ?? false;

		public bool IsReusable { get; set; }
		public bool IsCompleted {get; set;}
		public bool IsStarted {get; set;}
		public int ProgressPercentage {get; set;}
		public bool? HideInSpec { get; set; }
		public bool? ConfirmWhenIncomplete { get; set; }
		public bool? NoAutoProgress { get; set; }
		public bool? AllowProbeLogicOverride { get; set; }
		public bool? ShowTicks { get; set; }
		public bool? AllowMultiCorrectiveActionSelections { get; set; }
		public bool? AllowReuseCorrectiveActionSelections { get; set; }
		public bool? AllowBooleanNotApplicableOption { get; set; }
		public bool? AllowAddPhotoOption { get; set; }
		public bool? AllowAddTextOption { get; set; }
		public int AllowedRetries { get; set; }
		public bool? HideInactive { get; set; }
		public bool? HideOnCompletion { get; set; }
		public bool? AddOtherCorrective { get; set; }
		public bool? AllowSkip { get; set; }
		public string ProbeColor { get; set; }
		public string UniqueChecklistKey { get; set; }

		/// <summary>
		/// Alert date from the checklist's own start date, whereas TriggerDate below asks the
		/// interval relative to the current time.
		/// </summary>
		public DateTime? GetAlertDate() => Interval?.GetAlertDate(StartDate);

		[Ignore]
		public string Type => nameof(Checklist);

		[Ignore]
		public string Identifier => $"{nameof(Checklist)}:{Id}";

		/// <summary>
		/// Needs notification enabled and an alert time other than null or midnight.
		/// </summary>
		[Ignore]
		public bool IsSchedulable => Interval?.CanNotify == true && Interval?.AlertTime != null && Interval?.AlertTime != TimeSpan.Zero;

		[Ignore]
		public DateTime? TriggerDate => Interval?.GetAlertDate(TimeHelper.Now);

		[Ignore]
		public string Title => Name;

		[Ignore]
		public string SubTitle => IsSchedulable ? $"Scheduled at {TriggerDate}" : string.Empty;

		[Ignore]
		public string ProductType { get; set; }

		[Ignore]
		public string Body => string.Format(AppResources.ChecklistDueAlertMessage, Name);
	}
	/// <summary>
	/// Stored link between a checklist definition and an interval, used to schedule alerts. It
	/// copies the interval's alert time and notify flag, so IsSchedulable works without the
	/// interval attached.
	/// </summary>
	public class ChecklistAlertRegistry : EntityBase, ISchedulable
	{
		[Indexed]
		public string ExternalIntervalId { get; set; }
		public int ScheduleId { get; set; }
		public int ListId { get; set; }
		public int TomorrowId { get; set; }
		public int DayAfterId { get; set; }
		public string UniqueChecklistKey { get; set; }

		[Indexed]
		public int DefinitionId { get; set; }

		[Ignore]
		public ChecklistInterval Interval { get; set; }
		public int IntervalId { get; set; }
		// This is the link to the base checklist that would send out the alerts as scheduled
		[Ignore]
		public Checklist BaseList { get; set; }
		public string SystemAlertId { get; set; }
		public int WeekStart { get; set; }
		public int? Day { get; set; }
		public int? HourOfDay { get; set; }
		public TimeSpan? AlertTime { get; set; }
		public DateTime CreatedAt { get; set; }
		/// <summary>
		/// Requires BaseList; reading it while BaseList is null throws, unlike Name, which just
		/// gives null.
		/// </summary>
		public DateTime StartDate => BaseList.StartDate;
		// Track when a checklist is completed
		public DateTime? CompletedDateTime { get; set; }
		public DateTime? DueDate { get { return Interval?.GetEndDate(StartDate); } }
		[Ignore]
		public DateTime? TriggerDate => Interval?.GetAlertDate(TimeHelper.Now);

		[Ignore]
		public string Title => Name;

		[Ignore]
		public string SubTitle => IsSchedulable ? $"Scheduled at {TriggerDate}" : string.Empty;
		// Title for list and alerts
		public string Name => BaseList?.Name;
		[Ignore]
		public string Body => string.Format(AppResources.ChecklistDueAlertMessage, Name);
		/// <summary>
		/// Type and Identifier use the Checklist prefix, so a registry with Id 7 and a checklist
		/// with Id 7 both give "Checklist:7".
		/// </summary>
		[Ignore]
		public string Type => nameof(Checklist);
		[Ignore]
		public string Identifier => $"{nameof(Checklist)}:{Id}";
		[Ignore]
		public string RuleType { get; set; }
		[Ignore]
		public string ProductType { get; set; }
		public bool CanNotify { get; set; }
		/// <summary>
		/// Reads the copied fields, not the interval, so it holds even when Interval is not
		/// attached.
		/// </summary>
		public bool IsSchedulable => CanNotify && AlertTime != null && AlertTime != TimeSpan.Zero;

		// Function to determine if a checklist falls within a given day
		public bool IsActive(DateTime target) => Interval?.Matches(StartDate, target) ?? false;

		public bool IsFuture(DateTime target) => Interval?.IsFuture(target) ?? false;

		public bool IsPast(DateTime target) => Interval?.IsPast(target) ?? false;

		/// <summary>
		/// Uses the base checklist's start date plus the stored alert time, not the interval.
		/// </summary>
		public DateTime? GetAlertDate() {
			// Only a warning: the null check below then returns null.
			if(BaseList == null)
				Logger.Warn("BaseList is null! Cannot get alert date...");
			if (AlertTime == null || AlertTime == TimeSpan.Zero || BaseList?.StartDate == null) // Default is midnight and would skip scheduling
				return null;
			return BaseList.StartDate + AlertTime.Value; // Eg. 19-04-21 + 06:30 = 19-04-21 06:30
		}

		public bool IsStarted() => BaseList?.IsStarted ?? false;

		/// <summary>
		/// Returns null when interval is null. A null list throws after ExternalIntervalId is set;
		/// the error is logged and that partly filled registry is still returned.
		/// </summary>
		public static ChecklistAlertRegistry AlertRegistryFromInstance(Checklist list, ChecklistInterval interval)
		{
			ChecklistAlertRegistry result = null;
			if (interval == null)
				return null;
			try {
				result = new ChecklistAlertRegistry();
				result.ExternalIntervalId = interval.ExternalId;
				result.ListId = list.Id;
				result.IntervalId = interval.Id;
				result.DefinitionId = list.DefinitionId;
				// Uses the system clock directly, so clocks set in TimeHelper do not affect it.
				result.CreatedAt = DateTime.Now;
				result.AlertTime = interval.AlertTime;
				result.CanNotify = interval.CanNotify;
			} catch (Exception ex) {
				Logger.Error($"Issue encountered building schedules! => {ex}");
			}
			return result;
		}
	}

	/// <summary>
	/// Stored completion snapshot for a checklist interval: name, percent and required items done,
	/// and completion time.
	/// </summary>
	public class ChecklistCompletionStatus : EntityBase
	{
		public int IntervalId { get; set; }
		public string ChecklistName { get; set; }
		public double PercentComplete { get; set; }
		public int RequiredItemsComplete { get; set; }
		public bool IsDefinitionSync { get; set; }
		public DateTime Completed { get; set; }
	}
}
