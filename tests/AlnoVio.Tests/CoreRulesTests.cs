/*
 * Checks the in-spec rules of single answers, and the creation of timed log tasks, without the
 * running app. Answer builds a checklist item from a type, a stored raw value and limits, lets
 * InitValue create its value and returns it, so each rule is checked on the value object the item
 * itself makes. The timed log tests save a three-step cooling definition in the SQLite database
 * and build a TimedLogService whose clock and notification service are Recorder proxies: the clock
 * returns one fixed time, and the notification proxy collects every task passed to Schedule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AlnoVio.Core;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using Xunit;

namespace AlnoVio.Tests
{
    public class CoreRulesTests
    {
        /// <summary>These tests use the database and App.Container without the app: the app an earlier test left running is taken down first.</summary>
        public CoreRulesTests() => TestApp.Stop();

        static IChecklistValue Answer(ChecklistItemType type, string raw, double? min = null, double? max = null, bool reversed = false)
        {
            var item = new ChecklistItem { Type = type, RawValue = raw, MinimumAllowedValue = min, MaximumAllowedValue = max, IsBooleanReversed = reversed };
            // InitValue turns RawValue into the typed value for the item's type; the tests then
            // read IsInSpec and IsInputNA from that value.
            item.InitValue();
            return item.Value;
        }

        [Fact]
        public void NumericAnswerIsOutOfSpecOutsideItsLimits()
        {
            // With limits 0 and 10, 5 is in spec while -0.5 and 10.5 fall just outside; a null
            // maximum leaves only the lower limit, so 1000 passes.
            Assert.Equal(InSpecStatus.InSpec, Answer(ChecklistItemType.Numeric, "5", 0, 10).IsInSpec);
            Assert.Equal(InSpecStatus.OutOfSpec, Answer(ChecklistItemType.Numeric, "-0.5", 0, 10).IsInSpec);
            Assert.Equal(InSpecStatus.OutOfSpec, Answer(ChecklistItemType.Numeric, "10.5", 0, 10).IsInSpec);
            Assert.Equal(InSpecStatus.InSpec, Answer(ChecklistItemType.Numeric, "1000", 0, null).IsInSpec);
        }

        [Fact]
        public void TemperatureAnswerIsAboveOrBelowItsFahrenheitLimits()
        {
            // Temperatures report the side they miss on: 45 is above 41 and 30 is below 33, while
            // 38.5 lies between them. Manual and probe items follow the same rule.
            Assert.Equal(InSpecStatus.AboveSpec, Answer(ChecklistItemType.ManualTemp, "45", 33, 41).IsInSpec);
            Assert.Equal(InSpecStatus.BelowSpec, Answer(ChecklistItemType.ProbeTemp, "30", 33, 41).IsInSpec);
            Assert.Equal(InSpecStatus.InSpec, Answer(ChecklistItemType.ManualTemp, "38.5", 33, 41).IsInSpec);
        }

        [Fact]
        public void ReversedBooleanTakesNoAsTheInSpecAnswer()
        {
            // A null raw value gives a boolean with no answer yet; setting Value to false answers
            // no under the normal rule.
            var normal = (BooleanChecklistValue)Answer(ChecklistItemType.Boolean, null);
            normal.Value = false;
            Assert.Equal(InSpecStatus.OutOfSpec, normal.IsInSpec);

            var reversed = (BooleanChecklistValue)Answer(ChecklistItemType.Boolean, null, reversed: true);
            reversed.Value = false;
            Assert.Equal(InSpecStatus.InSpec, reversed.IsInSpec);

            // The stored answer reads back the same way.
            Assert.Equal(InSpecStatus.OutOfSpec, Answer(ChecklistItemType.Boolean, reversed.SerializedValue).IsInSpec);
            // Read back on a reversed item, a stored 1, which is the form a yes takes, is out of
            // spec.
            Assert.Equal(InSpecStatus.OutOfSpec, Answer(ChecklistItemType.Boolean, "1", reversed: true).IsInSpec);
        }

        [Fact]
        public void NotApplicableAnswersAreStoredAsNaAndNeedNoCorrectiveAction()
        {
            var boolean = (BooleanChecklistValue)Answer(ChecklistItemType.Boolean, null);
            Assert.False(boolean.IsInputNA);
            // Setting Value to null is the boolean's N/A, and it is stored as
            // SettingsKeys.SerializedNa.
            boolean.Value = null;
            Assert.True(boolean.IsInputNA);
            Assert.Equal(SettingsKeys.SerializedNa, boolean.SerializedValue);

            // The manual temperature N/A button writes 867530.9 °C; the stored form reads back as N/A.
            var temperature = (TemperatureChecklistValue)Answer(ChecklistItemType.ManualTemp, "40", 33, 41);
            temperature.Temperature = new Temperature(SettingsKeys.JennyTemp, TemperatureUnit.Celsius);
            Assert.True(temperature.IsInputNA);
            Assert.Equal(InSpecStatus.InSpec, temperature.IsInSpec);
            // An N/A temperature counts as in spec despite the item's 33 to 41 limits, both live
            // and after its serialized form is read back.
            var stored = Answer(ChecklistItemType.ManualTemp, temperature.SerializedValue, 33, 41);
            Assert.True(stored.IsInputNA);
            Assert.Equal(InSpecStatus.InSpec, stored.IsInSpec);

            // Numeric items read the same N/A marker back as N/A.
            Assert.True(Answer(ChecklistItemType.Numeric, SettingsKeys.SerializedNa, 0, 10).IsInputNA);
        }

        [Fact]
        public void StartingATimedLogCreatesOneTaskPerStepAndRemindsOfTheLaterSteps()
        {
            var db = new SqliteRensaZaDatabase();
            var (definition, notifications, service) = NewCoolingLog(db);
            // Must equal the time the Recorder clock returns in NewCoolingLog, because the trigger
            // times are computed from it.
            var start = new DateTime(2024, 5, 1, 12, 0, 0);

            // Starting at 140 against step targets of 135, 70 and 41 gives three tasks at 0, 2 and
            // 6 hours; only the start task gets the recorded temperature.
            Assert.True(service.StartNewTimedLog(definition.Id, "Ann", 140, "Soup", "pot 1"));

            var tasks = db.TimedLogTasks.Get(t => t.TimedLogDefinitionId == definition.Id).OrderBy(t => t.TriggerTime).ToList();
            Assert.Equal(new[] { 135.0, 70.0, 41.0 }, tasks.Select(t => t.TargetTemperature));
            Assert.Equal(new[] { start, start.AddHours(2), start.AddHours(6) }, tasks.Select(t => t.TriggerTime));
            // Every task of one started log shares the same key.
            Assert.Single(tasks.Select(t => t.UniqueTimedLogKey).Distinct());
            Assert.True(tasks[0].IsStart);
            Assert.Equal(140, tasks[0].RecordedTemperature);
            Assert.All(tasks.Skip(1), t => Assert.Null(t.RecordedTemperature));
            // Only the two later tasks are scheduled as reminders, in trigger order.
            Assert.Equal(tasks.Skip(1).Select(t => t.Id), notifications.Scheduled.Select(t => t.Id));
        }

        [Fact]
        public void ACoolingLogStartedAtItsFinalTargetFillsTheLaterStepsAndSetsNoReminders()
        {
            var db = new SqliteRensaZaDatabase();
            var (definition, notifications, service) = NewCoolingLog(db);

            // Starting at 40, at or below the final target of 41, records 40 on all three steps
            // and schedules nothing.
            Assert.True(service.StartNewTimedLog(definition.Id, "Ann", 40, "Salad", null));

            var tasks = db.TimedLogTasks.Get(t => t.TimedLogDefinitionId == definition.Id).ToList();
            Assert.Equal(3, tasks.Count);
            Assert.All(tasks, t => Assert.Equal(40, t.RecordedTemperature));
            Assert.Empty(notifications.Scheduled);
        }

        static (TimedLogDefinition, Recorder<INotificationService>, TimedLogService) NewCoolingLog(SqliteRensaZaDatabase db)
        {
            // A random external id gives each call its own definition row, and the tasks are then
            // filtered by that definition's Id.
            var definition = new TimedLogDefinition { ExternalId = Guid.NewGuid().ToString("N"), Name = "Cooling", LogType = TimedLogType.Cooling };
            db.TimedLogDefinitions.Upsert(definition);
            // Each pair gives a step's hours after the start and its target temperature.
            foreach (var (hours, target) in new[] { (0.0, 135.0), (2.0, 70.0), (6.0, 41.0) })
                db.TimedLogTaskDefinitions.Upsert(new TimedLogTaskDefinition { TimedLogDefinitionId = definition.Id, ExternalId = Guid.NewGuid().ToString("N"), TriggerTime = hours, TargetTemperature = target });

            // The clock answers only the NetworkTime getter; every other member returns null.
            var clock = Recorder<ITimeService>.Create(m => m.Name == "get_NetworkTime" ? new DateTime(2024, 5, 1, 12, 0, 0) : null);
            var notifications = Recorder<INotificationService>.Create(_ => null);
            // No API data service is passed in; StartNewTimedLog is used here without one.
            var service = new TimedLogService(null, db, (ITimeService)(object)clock, (INotificationService)(object)notifications, new SettingsService());
            // The proxy object is both the interface and the Recorder, so casting back through
            // object reaches Scheduled.
            return (definition, (Recorder<INotificationService>)(object)notifications, service);
        }

        /// <summary>
        /// Stands in for a platform service: answers from a function and records the timed log
        /// tasks passed to Schedule.
        /// </summary>
        public class Recorder<T> : DispatchProxy
        {
            Func<MethodInfo, object> _answer;
            public List<TimedLogTask> Scheduled { get; } = new List<TimedLogTask>();

            public static T Create(Func<MethodInfo, object> answer)
            {
                // DispatchProxy.Create returns an instance of a generated class that derives from
                // Recorder<T> and implements T, so the cast below can set the answer function on
                // it.
                var proxy = DispatchProxy.Create<T, Recorder<T>>();
                ((Recorder<T>)(object)proxy)._answer = answer;
                return proxy;
            }

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                // Records only Schedule calls whose first argument is a TimedLogTask; every call,
                // recorded or not, returns what the answer function gives.
                if (targetMethod.Name == "Schedule" && args[0] is TimedLogTask task)
                    Scheduled.Add(task);
                return _answer(targetMethod);
            }
        }
    }
}
