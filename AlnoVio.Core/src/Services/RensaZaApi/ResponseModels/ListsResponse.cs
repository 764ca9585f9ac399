/*
 * Describes the lists download that Newtonsoft deserializes: a ListsResponse holds a key, user
 * categories and an array of lists, and each list nests its items, timed intervals with recurrence
 * schedules, and behavior options. JsonProperty maps snake_case keys onto differently named
 * properties, while unattributed properties such as Lists, Id, Name, Intervals and Settings bind
 * by their own names, matched case-insensitively. Absent keys leave defaults: null for arrays,
 * strings and nested objects, zero for numbers and false for plain bools. Time-of-day fields go
 * through TimeSpanConverter and item types through ChecklistItemTypeConverter.
 */
using AlnoVio.Core.Services.RensaZaApi.JsonConverters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class ListsResponse
    {
        [JsonProperty("lists_key")]
        public string Key { get; set; }

        /// <summary>
        /// The JSON key is user_categories, not filter_categories; each entry gives an id, a name
        /// and its translations.
        /// </summary>
        [JsonProperty("user_categories")]
        public UserCategory[] FilterCategories { get; set; }

        /// <summary>
        /// Has no JsonProperty, so it binds to the lists key; a payload without that key leaves
        /// this null rather than an empty array.
        /// </summary>
        public List[] Lists { get; set; }
    }

    public class UserCategory
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("name_translations")]
        public ApiLanguageStrings NameTranslations { get; set; }
    }

    public class List
    {
        public int Id { get; set; }

        public string Name { get; set; }

        [JsonProperty("filter_category")]
        public string FilterCategory { get; set; }

        [JsonProperty("reusable")]
        public bool IsReusable { get; set; }

        [JsonProperty("category_list_position")]
        public int CategoryPosition { get; set; }

        /// <summary>
        /// Items come from list_items; an absent key gives null, so loops over Items must check for
        /// it.
        /// </summary>
        [JsonProperty("list_items")]
        public ListItem[] Items { get; set; }

        /// <summary>
        /// Binds to intervals by name; each interval carries its own schedule and tablet alert
        /// settings.
        /// </summary>
        public ListInterval[] Intervals { get; set; }

        [JsonProperty("list_behavior_options")]
        public ListBehaviorOptions ListBehavior { get; set; }

        [JsonProperty("name_translations")]
        public ApiLanguageStrings NameTranslations { get; set; }
    }

    /// <summary>
    /// Mixes plain and nullable bools. A nullable flag stays null when its key is absent or null,
    /// so callers can tell an unset option from an explicit false. Plain flags such as HideInSpec,
    /// ConfirmOnLeave or ShowProbeTicks read an absent key as false.
    /// </summary>
    public class ListBehaviorOptions
    {
        /// <summary>
        /// Zero when the key is missing, which cannot be told apart from a payload that sends 0.
        /// </summary>
        [JsonProperty("retries_allowed")]
        public int RetriesAllowed { get; set; }

        [JsonProperty("allow_skip")]
        public bool AllowSkip { get; set; }

        [JsonProperty("no_auto_progress")]
        public bool? NoAutoProgress { get; set; }

        [JsonProperty("hide_inactive")]
        public bool? HideInactive { get; set; }

        [JsonProperty("hide_completed")]
        public bool? HideCompleted { get; set; }

        [JsonProperty("hide_in_spec")]
        public bool HideInSpec { get; set; }

        [JsonProperty("give_na_option")]
        public bool? GiveNaOption { get; set; }

        [JsonProperty("add_photo_to_list_item")]
        public bool? AddPhotoEnabled { get; set; }

        [JsonProperty("add_text_to_list_item")]
        public bool? AddTextEnabled { get; set; }

        [JsonProperty("add_other_corrective")]
        public bool? AddOtherCorrective { get; set; }

        [JsonProperty("show_previous_ca")]
        public bool? ShowPreviousCA { get; set; }

        [JsonProperty("multiple_corrective_text")]
        public bool? MultipleCorrectiveText { get; set; }

        [JsonProperty("confirm_on_leave")]
        public bool ConfirmOnLeave { get; set; }

        [JsonProperty("show_probe_ticks")]
        public bool ShowProbeTicks { get; set; }

        [JsonProperty("prompt_for_comment")]
        public bool PromptForComment { get; set; }

        [JsonProperty("allow_probe_temping")]
        public bool AllowProbeTemping { get; set; }

        [JsonProperty("probe_color")]
        public string ProbeColor { get; set; }
    }

    public class ListInterval
    {
        public int Id { get; set; }

        public ListIntervalSchedule Schedule { get; set; }

        /// <summary>
        /// TimeSpanConverter turns tablet_alert_time into a time of day; when the key is missing
        /// the converter never runs and AlertTime stays TimeSpan.Zero.
        /// </summary>
        [JsonProperty("tablet_alert_time")]
        [JsonConverter(typeof(TimeSpanConverter))]
        public TimeSpan AlertTime { get; set; }

        /// <summary>
        /// Reads tablet_alert_enabled, so CanNotify is false unless the server sends true.
        /// </summary>
        [JsonProperty("tablet_alert_enabled")]
        public bool CanNotify { get; set; }
    }

    /// <summary>
    /// Bundles recurrence rules with rtimes and extimes lists and a start and end time of day; the
    /// time lists stay unparsed strings.
    /// </summary>
    public class ListIntervalSchedule
    {
        [JsonProperty("rrules")]
        public Rule[] Rules { get; set; }

        [JsonProperty("rtimes")]
        public string[] RTimes { get; set; }

        [JsonProperty("extimes")]
        public string[] ExTimes { get; set; }

        /// <summary>
        /// Start and end each pass through TimeSpanConverter; absent keys leave both at
        /// TimeSpan.Zero.
        /// </summary>
        [JsonProperty("start_time")]
        [JsonConverter(typeof(TimeSpanConverter))]
        public TimeSpan StartTime { get; set; }

        [JsonProperty("end_time")]
        [JsonConverter(typeof(TimeSpanConverter))]
        public TimeSpan EndTime { get; set; }
    }

    //https://icalendar.org/RFC-Specifications/iCalendar-RFC-5545/3-3-10-recurrence-rule.html
    public class Rule
    {
        /// <summary>
        /// Interval, RuleType, WeekStart and Validations come from interval, rule_type, week_start
        /// and validations; missing numbers read as 0 and a missing validations object as null.
        /// </summary>
        public int Interval { get; set; }

        [JsonProperty("rule_type")]
        public string RuleType { get; set; }

        [JsonProperty("week_start")]
        public int WeekStart { get; set; }

        public Validation Validations { get; set; }
    }

    /// <summary>
    /// Day binds to day and HourOfDay to hour_of_day; each is an int array that is null when its
    /// key is absent.
    /// </summary>
    public class Validation
    {
        public int[] Day { get; set; }

        [JsonProperty("hour_of_day")]
        public int[] HourOfDay { get; set; }
    }

    /// <summary>
    /// One checklist entry. Its type goes through ChecklistItemTypeConverter into the
    /// ChecklistItemType enum, and its image arrives both as a nested url object and as flat
    /// filename, storage key, content type and ETag strings.
    /// </summary>
    public class ListItem
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int Position { get; set; }

        /// <summary>
        /// Metadata repeats Maximum, Minimum, Description and Questions. Its bounds are nullable
        /// doubles that stay null when absent, unlike the long Maximum and Minimum below, which
        /// read an absent key as 0, so a real bound of 0 and a missing one look the same.
        /// </summary>
        public ListItemMetadata Metadata { get; set; }

        [JsonProperty("item_type")]
        [JsonConverter(typeof(ChecklistItemTypeConverter))]
        public ChecklistItemType ItemType { get; set; }

        [JsonProperty("required")]
        public bool IsRequired { get; set; }

        public string Description { get; set; }

        [JsonProperty("list_version_id")]
        public int VersionId { get; set; }

        [JsonProperty("list_item_image")]
        public ListItemImage Image { get; set; }

        [JsonProperty("list_item_image_filename")]
        public string ListItemImageFilename { get; set; }

        [JsonProperty("list_item_image_s3_key")]
        public string ListItemImageS3Key { get; set; }

        [JsonProperty("list_item_image_content_type")]
        public string ListItemImageContentType { get; set; }

        [JsonProperty("list_item_image_etag")]
        public string ListItemImageETag { get; set; }

        [JsonProperty("corrective_action")]
        public ListItemCorrectiveAction CorrectiveAction { get; set; }

        [JsonProperty("multiple_choice_options")]
        public string[] MultipleChoiceOptions { get; set; }

        public long Maximum { get; set; }

        public long Minimum { get; set; }

        [JsonProperty("questions")]
        public string[] Questions { get; set; }

        [JsonProperty("name_translations")]
        public ApiLanguageStrings NameTranslations { get; set; }

        [JsonProperty("description_translations")]
        public ApiLanguageStrings DescriptionTranslations { get; set; }

        /// <summary>
        /// Unlike the other translation fields, this maps each key to a whole string array rather
        /// than to an ApiLanguageStrings value.
        /// </summary>
        [JsonProperty("questions_translations")]
        public Dictionary<string, string[]> QuestionsTranslations { get; set; }

        public Settings Settings { get; set; }
    }

    /// <summary>
    /// Binds by name to settings. Holds task_creator plus the corrective action text and image
    /// flags and whether each is required; all read false when absent.
    /// </summary>
    public class Settings
    {
        [JsonProperty("task_creator")]
        public bool TaskCreator { get; set; }

        [JsonProperty("corrective_action_text")]
        public bool CorrectiveActionText { get; set; }

        [JsonProperty("corrective_action_image")]
        public bool CorrectiveActionImage { get; set; }

        [JsonProperty("corrective_action_text_required")]
        public bool CorrectiveActionTextRequired { get; set; }

        [JsonProperty("corrective_action_image_required")]
        public bool CorrectiveActionImageRequired { get; set; }
    }

    public class ListItemMetadata
    {
        public double? Maximum { get; set; }

        public double? Minimum { get; set; }

        public string Description { get; set; }

        public string[] Questions { get; set; }
    }

    /// <summary>
    /// Inherits Url from ListUrl, so the full-size address sits at the top-level url key while
    /// thumb and mobile each nest their own url object.
    /// </summary>
    public class ListItemImage : ListUrl
    {
        [JsonProperty("thumb")]
        public ListUrl Thumbnail { get; set; }

        public ListUrl Mobile { get; set; }
    }

    public class ListUrl
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// Title and answers come with translations; each answer carries an id, text and
    /// text_translations.
    /// </summary>
    public class ListItemCorrectiveAction
    {
        public int Id { get; set; }

        public string Title { get; set; }

        [JsonProperty("corrective_action_answers")]
        public ListItemCorrectiveActionAnswer[] Answers { get; set; }

        [JsonProperty("title_translations")]
        public ApiLanguageStrings TitleTranslations { get; set; }
    }

    public class ListItemCorrectiveActionAnswer
    {
        public int Id { get; set; }

        public string Text { get; set; }

        [JsonProperty("text_translations")]
        public ApiLanguageStrings TextTranslations { get; set; }
    }

    /// <summary>
    /// Start and end dates stay raw strings from start_date and end_date; no date parsing happens
    /// in this model.
    /// </summary>
    public class ResendSchedule
    {
        [JsonProperty("start_date")]
        public string ResendStartDate { get; set; }

        [JsonProperty("end_date")]
        public string ResendEndDate { get; set; }
    }
}
