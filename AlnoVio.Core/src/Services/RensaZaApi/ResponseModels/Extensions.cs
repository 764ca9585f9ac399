/*
 * Converts deserialized server response objects into the app's local records: timed logs, tasks,
 * messages, a location's customer settings, checklists and assessments. Public extension methods
 * are the entry points, and each hands nested data down to private helpers for checklist items,
 * corrective actions, intervals, schedules and multiple-choice options. Parents pass their own
 * ids, or the server ids, down to the children they build, so links are set while the whole tree
 * is built in memory. Localized text follows one pattern throughout: translated entries come from
 * GetLocalTextValues, then an "en" entry is appended from the untranslated text. The class keeps
 * no state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlnoVio.Core.Models;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Core.Models.Message;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    /// <summary>
    /// Maps server response models to local records. Each list mapper returns an empty list, never
    /// null, when its input is null, and leaves out null child collections instead of failing on
    /// them.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Builds one TimedLogDefinition per server timed log, together with its task definitions
        /// and localized names.
        /// </summary>
        public static IList<TimedLogDefinition> ToTimedLogDefinitions(
            this IList<TimedLog> timedLogList)
        {
            IList<TimedLogDefinition> timedLogDefinitionList = new List<TimedLogDefinition>();

            if (timedLogList != null)
            {
                foreach (var timedLog in timedLogList)
                {
                    IList<TimedLogTaskDefinition> timedLogTaskDefinitions =
                        new List<TimedLogTaskDefinition>();
                    // LogType is parsed ignoring case, so any casing of a TimedLogType member name
                    // is accepted. A string that names no member makes Enum.Parse throw
                    // ArgumentException, and a null string throws ArgumentNullException. Either
                    // exception stops the whole list from being built.
                    var timedLogDefinition = new TimedLogDefinition()
                    {
                        ExternalId = timedLog.ExternalId.ToString(),
                        LogType = (TimedLogType) Enum.Parse(typeof(TimedLogType), timedLog.LogType, true),
                        Name = timedLog.Name
                    };

                    if (timedLog.LogTasks != null)
                    {
                        foreach (var logTask in timedLog.LogTasks)
                        {
                            // The server's Time becomes TriggerTime and Target becomes
                            // TargetTemperature, and the task's numeric external id is stored as a
                            // string.
                            var timedLogTaskDefinition = new TimedLogTaskDefinition
                            {
                                ExternalId = logTask.ExternalTaskId.ToString(),
                                TriggerTime = logTask.Time,
                                TargetTemperature = logTask.Target
                            };

                            timedLogTaskDefinitions.Add(timedLogTaskDefinition);
                        }
                    }

                    // The "en" name is always added from the untranslated Name, after any
                    // translated names.
                    if (timedLog.NameTranslations != null)
                    {
                        // The factory lambda decides which record type GetLocalTextValues fills.
                        // The collection it returns has the "en" entry added to it on the next
                        // line.
                        timedLogDefinition.LocalizedNames = timedLog.NameTranslations.GetLocalTextValues(() => new LocalTimedLogName());
                        timedLogDefinition.LocalizedNames.Add(new LocalTimedLogName { Locale = "en", Value = timedLog.Name });
                    }
                    else
                    {
                        timedLogDefinition.LocalizedNames = new List<LocalTimedLogName>
                        {
                            new LocalTimedLogName { Locale = "en", Value = timedLog.Name }
                        };
                    }

                    // Tasks is always assigned. A log without LogTasks gets an empty list rather
                    // than null.
                    timedLogDefinition.Tasks = timedLogTaskDefinitions;

                    timedLogDefinitionList.Add(timedLogDefinition);
                }
            }

            return timedLogDefinitionList;
        }

        /// <summary>
        /// Builds one TaskDefinition per server task, with its responses, the images on each
        /// response and the images on the task itself. Server ids are stored as strings on every
        /// level.
        /// </summary>
        public static IList<TaskDefinition> ToTaskDefinitions(
            this IList<TaskApi> taskList)
        {
            IList<TaskDefinition> taskDefinitionList = new List<TaskDefinition>();

            if (taskList != null)
            {
                foreach (var task in taskList)
                {
                    var taskDefinition = new TaskDefinition();

                    IList<TaskResponseDefinition> taskResponseDefinitions = new List<TaskResponseDefinition>();
                    IList<TaskImage> taskImages = new List<TaskImage>();

                    taskDefinition.GroupId = task.GroupId;
                    taskDefinition.ExternalTaskId = task.Id.ToString();
                    taskDefinition.TaskDescription = task.Description;
                    taskDefinition.TaskTitle = task.Title;
                    taskDefinition.ResponseActionAnswerId = task.ResponseActionAnswerId.ToString();

                    if (task.TaskResponses != null)
                    {
                        foreach (var taskResponse in task.TaskResponses)
                        {
                            var taskResponseDefinition = new TaskResponseDefinition();
                            IList<TaskResponseImage> taskResponseImages = new List<TaskResponseImage>();

                            taskResponseDefinition.ExternalResponseId = taskResponse.Id.ToString();
                            // Each response repeats its parent task's external id, so it can be
                            // matched to the task by server id as well as through the
                            // TaskResponses list.
                            taskResponseDefinition.ExternalTaskId = task.Id.ToString();
                            taskResponseDefinition.ResponseDescription = taskResponse.Body;
                            taskResponseDefinition.CreatedAt = taskResponse.CreatedAt;
                            
                            if (taskResponse.Images != null)
                            {
                                foreach (var image in taskResponse.Images)
                                {
                                    var taskResponseImage = new TaskResponseImage();

                                    taskResponseImage.TaskDefinitionId = taskDefinition.Id;
                                    taskResponseImage.TaskResponseDefinitionId = taskResponseDefinition.Id;
                                    // The external image id is taken from the server image.
                                    // TaskDefinitionId and TaskResponseDefinitionId are read
                                    // before either record has been stored.
                                    taskResponseImage.ExternalImageId = image.Id.ToString();
                                    // The image carries its response's server id next to its own,
                                    // which links the two by server ids.
                                    taskResponseImage.ExternalResponseId = taskResponse.Id.ToString();
                                    taskResponseImage.CreatedAt = image.CreatedAt;
                                    // The server image Path is stored as the S3 key of the local
                                    // image record.
                                    taskResponseImage.S3Key = image.Path;

                                    taskResponseImages.Add(taskResponseImage);
                                }
                            }

                            taskResponseDefinition.Images = taskResponseImages;

                            taskResponseDefinitions.Add(taskResponseDefinition);
                        }
                    }

                    if (task.Images != null)
                    {
                        foreach (var image in task.Images)
                        {
                            var taskImage = new TaskImage();

                            taskImage.ExternalImageId = image.Id.ToString();
                            // Task-level images carry the task's external id and no response id,
                            // which keeps them apart from the response images built above.
                            taskImage.ExternalTaskId = task.Id.ToString();
                            taskImage.CreatedAt = image.CreatedAt;
                            taskImage.S3Key = image.Path;

                            taskImages.Add(taskImage);
                        }
                    }

                    // Images and TaskResponses are assigned even when they are empty, so neither
                    // one is ever null on a mapped task.
                    taskDefinition.Images = taskImages;

                    taskDefinition.CreatedAt = task.CreatedAt;

                    taskDefinition.TaskResponses = taskResponseDefinitions;

                    // Only the first server comment is kept. A null or empty array leaves Comments
                    // null.
                    string firstComment = null;
                    if (task.Comments != null && task.Comments.Length > 0)
                    {
                        firstComment = task.Comments[0];
                    }

                    taskDefinition.Comments = firstComment;

                    taskDefinitionList.Add(taskDefinition);
                }
            }
            
            return taskDefinitionList;

        }

        /// <summary>
        /// Builds one ClientMessageDefinition per server message, with the responses already given
        /// and the responses still awaited.
        /// </summary>
        public static IList<ClientMessageDefinition> ToMessageDefinitions(this IList<MessageApi> messageList)
        {
            IList<ClientMessageDefinition> messageDefinitionList = new List<ClientMessageDefinition>();

            if (messageList != null)
            {
                foreach (var message in messageList)
                {
                    var messageDefinition = new ClientMessageDefinition();

                    IList<ClientResponse> previousResponsesDefinitions = new List<ClientResponse>();
                    IList<ClientAwaitingResponse> pendingResponses = new List<ClientAwaitingResponse>();

                    // The server Description becomes MessageBody, and the server Id is copied as
                    // it is into ExternalMessageId.
                    messageDefinition.MessageBody = message.Description;
                    messageDefinition.ExternalMessageId = message.Id;
                    messageDefinition.MessageTitle = message.Title;
                    messageDefinition.SentBy = message.SentBy;
                    messageDefinition.ResponseRequired = message.ResponseRequired;
                    messageDefinition.CreatedAt = message.CreatedAt;

                    if (message.Responses != null)
                    {
                        foreach (var previousResponse in message.Responses)
                        {
                            // Each earlier response becomes a ClientResponse tied to the parent
                            // message's id.
                            previousResponsesDefinitions.Add(new ClientResponse
                            {
                                ExternalMessageId = message.Id,
                                ExternalResponseId = previousResponse.Id,
                                Response = previousResponse.response,
                                ReceivedAt = previousResponse.ReceivedAt,
                                CreatedAt = previousResponse.CreatedAt
                            });
                        }
                    }

                    // Pending responses take their message id from the server entry itself, while
                    // previous responses take it from the parent message.
                    if (message.PendingResponses != null)
                    {
                        foreach (var serverPendingResponse in message.PendingResponses)
                        {
                            pendingResponses.Add(new ClientAwaitingResponse
                            {
                                ExternalMessageId = serverPendingResponse.MessageId,
                                ExternalResponseId = serverPendingResponse.Id,
                                LocationId = serverPendingResponse.LocationId,
                                OpenedAt = serverPendingResponse.OpenedAt,
                                SendAt = serverPendingResponse.SendAt,
                                SentAt = serverPendingResponse.SentAt,
                                CreatedAt = serverPendingResponse.CreatedAt
                            });
                        }
                    }

                    // Both lists are assigned even when they are empty, so neither one is null on
                    // a mapped message.
                    messageDefinition.AwaitingResponses = pendingResponses;
                    messageDefinition.Responses = previousResponsesDefinitions;
                    
                    messageDefinitionList.Add(messageDefinition);
                }
            }

            return messageDefinitionList;
        }
        
        /// <summary>
        /// Builds the CustomerInfo settings record from a Location. Unlike the list mappers, this
        /// one has no null guard, so a null location throws NullReferenceException at the first
        /// property access.
        /// </summary>
        public static CustomerInfo ToCustomerInfo(this Location location)
        {
            var s3Configuration = location.S3Configuration;
            S3Credentials s3Credentials = null;
            
            // Credentials are built only when the location carries an S3 configuration; otherwise
            // S3Credentials stays null.
            if(s3Configuration != null)
                s3Credentials = new S3Credentials(s3Configuration.AccessKeyId, s3Configuration.SecretAccessKey, 
                    s3Configuration.Region, s3Configuration.Bucket, s3Configuration.ResponsesPath);

            // A location without Holidays gets an empty list.
            IList<HolidayDefinition> holidayDefinitions = new List<HolidayDefinition>();
            if (location.Holidays != null)
            {
                foreach (var holiday in location.Holidays)
                {
                    // An empty or missing start time means midnight. A value that is present must
                    // be in a format TimeSpan.Parse accepts, such as "08:30", or parsing throws
                    // FormatException.
                    TimeSpan startTimeForHoliday = string.IsNullOrEmpty(holiday.StartTime) ? TimeSpan.Zero : TimeSpan.Parse(holiday.StartTime);

                    // StartDate is copied as it is, and the parsed start time is stored apart from
                    // it in StartTime.
                    holidayDefinitions.Add(new HolidayDefinition
                    {
                        ExternalId = holiday.Id,
                        Name = holiday.Name,
                        StartDate = holiday.StartDate,
                        StartTime = startTimeForHoliday,
                        GroupId = holiday.GroupId,
                        Custom = holiday.Custom,
                        AllDay = holiday.AllDay,
                        PauseListReminders = holiday.PauseListReminders,
                        PauseTabletAlarms = holiday.PauseTabletAlarms
                    });
                }
            }
            
            
            // PhoneHomeTime comes from the first phone-home entry and is null when PhoneHomes is
            // null or empty. Modules is a new list copied from the server modules, or an empty
            // list when there are none.
            return new CustomerInfo
            {
                CustomerName = location.Name,
                TimeZone = location.TimeZone,
                TimeZoneOffset = location.TimeZoneOffset,
                RetryLimit = location.RetryLimit,
                PhoneHomeTime = location.PhoneHomes?.FirstOrDefault()?.Time,
                Modules = location.Modules != null ? location.Modules?.ToList() : new List<Module>(),
                LocalLogs = location.LocalLogs,
                LogLevel = location.LogLevel,
                GroupId = location.GroupId,
                S3Credentials = s3Credentials,
                LocationId = location.Id,
                AssessmentServer = location.AssessmentServer,
                IsAssessmentUser = location.IsAssessmentUser,
                IsTaskUser = location.IsTaskUser,
                IsMessageUser = location.IsMessageUser,
                TimeServer = location.TimeServer,
                Holidays = holidayDefinitions
            };
        }
        /// <summary>
        /// Builds a ChecklistDefinition from a server list. index becomes the checklist's Location.
        /// catMap maps filter-category names to ids, and it is read only when FilterCategory is not
        /// null.
        /// </summary>
        public static ChecklistDefinition ToChecklistDefinition(this List list, int index, Dictionary<string,string> catMap)
        {
            string catId = null;
            // The filter category name is resolved to an id through catMap. When the name is
            // absent or unmapped, FilterCategoryId stays null while the name is still kept.
            if (list.FilterCategory != null && catMap.ContainsKey(list.FilterCategory))
            {
                catId = catMap[list.FilterCategory];
            }
            // ListBehavior is dereferenced with no check, so every list needs one. A null entry in
            // Items stays null, because the item mapper is skipped for it. Intervals receive
            // list.Id, the server list id, as their ChecklistDefinitionId.
            var checklist = new ChecklistDefinition
                {
                    ChecklistExternalId = list.Id,
                    Name = list.Name,
                    CategoryPosition = list.CategoryPosition,
                    FilterCategoryId = catId,
                    FilterCategory = list.FilterCategory,
                    Location = index,
                    Reusable = list.IsReusable,
                    HideInSpec = list.ListBehavior.HideInSpec,
                    NoAutoProgress = list.ListBehavior.NoAutoProgress,
                    ShowTicks = list.ListBehavior.ShowProbeTicks,
                    AllowMultiCorrectiveActionSelections = list.ListBehavior.MultipleCorrectiveText,
                    AllowReuseCorrectiveActionSelections = list.ListBehavior.ShowPreviousCA,
                    AllowBooleanNotApplicableOption = list.ListBehavior.GiveNaOption,
                    AllowAddPhotoOption = list.ListBehavior.AddPhotoEnabled,
                    AllowAddTextOption = list.ListBehavior.AddTextEnabled,
                    AllowedRetries = list.ListBehavior.RetriesAllowed,
                    HideInactive = list.ListBehavior.HideInactive,
                    HideOnCompletion = list.ListBehavior.HideCompleted,
                    AddOtherCorrective = list.ListBehavior.AddOtherCorrective,
                    AllowSkip = list.ListBehavior.AllowSkip,
                    ProbeColor = list.ListBehavior.ProbeColor,
                    Items = list.Items?.Select(item => item?.ToChecklistItemDefinition())?.ToList() ?? new List<ChecklistItemDefinition>(),
                    Intervals = list.Intervals?.Select(interval => interval.ToChecklistIntervalDefinition(list.Id))?.ToList() ?? new List<ChecklistIntervalDefinition>()
                };

            // The "en" entry always comes from the untranslated Name and is appended after any
            // translations.
            if (list.NameTranslations != null)
            {
                checklist.LocalizedNames = list.NameTranslations.GetLocalTextValues(() => new LocalChecklistName());
                checklist.LocalizedNames.Add(new LocalChecklistName() { Locale = "en", Value = list.Name });
            }
            else
            {
                checklist.LocalizedNames = new List<LocalChecklistName>
                    {
                        new LocalChecklistName { Locale = "en", Value = list.Name }
                    };
            }

            return checklist;
        }

        /// <summary>
        /// Builds an Assessment from a pool entry. MobileAssessment becomes AssessmentStringId,
        /// which is handed to each category and from there to each question.
        /// </summary>
        public static Assessment ToAssessment(this AssessmentPool assessment, int index)
        {
            var def = new Assessment
                {
                    Name = assessment.Name,
                    AssessmentStringId = assessment.MobileAssessment,
                    Revision = assessment.Revision,
                    Occurrence = assessment.Occurrence,
                    PeriodText = assessment.PeriodText,
                    StartDate = assessment.StartDate,
                    EndDate = assessment.EndDate,
                    Configuration = assessment.Configuration,
                    AssignmentText = assessment.AssignmentText
                };

            // def.Id is passed before the assessment has been stored, so categories get the new
            // object's current Id value. Null categories stay null in the list.
            def.Categories = assessment.Categories?.Select(c => c?.ToAssessmentCategory(def.Id, def.AssessmentStringId))?.ToList() ?? new List<AssessmentCategory>();

            return def;
        }

        /// <summary>
        /// Copies Occurrence, Series and MobileAssessment into a new AssessmentRevision.
        /// </summary>
        public static AssessmentRevision ToAssessmentRevision(this RevisionPool revision, int index)
        {
            return new AssessmentRevision
            {
                Occurrence = revision.Occurrence,
                Series = revision.Series,
                MobileAssessment = revision.MobileAssessment
            };
        }

        /// <summary>
        /// The category record is built before its questions, so each question can read
        /// AssessmentId and CategoryId from it. A category without Questions gets an empty list.
        /// </summary>
        public static AssessmentCategory ToAssessmentCategory(this Category category, int assessmentId, string assessmentStringId)
        {
            var cat = new AssessmentCategory
            {
                AssessmentId = assessmentId,
                AssessmentStringId = assessmentStringId,
                CategoryId = category.CategoryId,
                Text = category.Text,
                Abbreviation = category.Abbreviation,
                OwnerText = category.OwnerText,
                PriorityText = category.PriorityText
            };
            cat.Questions = category.Questions?.Select(q => q.ToAssessmentItemDefinition(cat, assessmentStringId))?.ToList() ?? new List<ChecklistItemDefinition>();
            return cat;
        }

        /// <summary>
        /// User fields come from the designation and address fields from the location. Employees
        /// are mapped through ToLocationEmployees.
        /// </summary>
        public static AssessmentLocation ToAssessmentLocation(this AssignedLocation location, Designation designation)
        {
            return new AssessmentLocation
            {
                User = designation.User,
                UserEmail = designation.UserEmail,
                UserName = designation.UserName,
                Organization = location.Organization,
                OrganizationName = location.OrganizationName,
                Address = location.Address,
                City = location.City,
                State = location.State,
                Zipcode = location.Zipcode,
                Country = location.Country,
                Employees = location.ToLocationEmployees()
            };
        }

        public static IList<AssessmentEmployee> ToLocationEmployees(this AssignedLocation location)
        {
            IList<AssessmentEmployee> employees = new List<AssessmentEmployee>();
            // A location without employees gives an empty list.
            if (location.Employees != null)
            foreach (var e in location.Employees)
            {
                employees.Add(e.ToAssessmentEmployee(location));
            }

            return employees;
        }

        /// <summary>
        /// Copies the employee's string id, user name, email and role into an AssessmentEmployee.
        /// </summary>
        public static AssessmentEmployee ToAssessmentEmployee(this Employee employee, AssignedLocation location)
        {
            return new AssessmentEmployee
            {
                UserStringId = employee.UserStringId,
                Username = employee.EmployeeUserName,
                UserEmail = employee.EmployeeUserEmail,
                Role = employee.Role
            };
        }
        

        /// <summary>
        /// assessmentStringId and period come from the caller, not from status. GroupId,
        /// Organization and Completed come from status.
        /// </summary>
        public static Models.Assessment.AssessmentLocationStatus ToAssessmentLocationStatus(
            this AssessmentLocationStatus status, string assessmentStringId, string period)
        {
            return new Models.Assessment.AssessmentLocationStatus
            {
                AssessmentStringId = assessmentStringId,
                Period = period,
                GroupId = status.GroupId,
                Organization = status.Organization,
                Completed = status.Completed,
            };
        }

        /// <summary>
        /// Builds an assessment question as a checklist item. For example, Ordinal 3, PriorityText
        /// "High" and Brief "Walls clean" give the name "3 [H] - Walls clean". A null PriorityText
        /// gives "3 [] - Walls clean", and an empty PriorityText makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static ChecklistItemDefinition ToAssessmentItemDefinition(this Question listItem, AssessmentCategory cat, string assessmentStringId)
        {
            var def = new ChecklistItemDefinition
            {
                AssessmentId = cat.AssessmentId,
                AssessmentStringId = assessmentStringId,
                Name = listItem.Ordinal + " [" + listItem.PriorityText?.Substring(0,1) + "] - " + listItem.Brief,
                Description = listItem.AssessmentQuestionText,
                MinimumAllowedValue = (double?)listItem.MinValue,
                MaximumAllowedValue = (double?)listItem.MaxValue,
                Priority = listItem.PriorityText,
                Type = listItem.ItemType,
                CategoryId = cat.CategoryId,
                Ordinal = listItem.Ordinal,
                IsAssessment = true,
                QuestionStringId = listItem.AssessmentQuestion
            };

            // Temperature and boolean questions have their server min/max replaced with 0..1. The
            // Numeric case reassigns the same values the initializer already set.
            switch(def.Type)
            {
                case ChecklistItemType.Numeric:
                    def.MinimumAllowedValue = (double?)listItem.MinValue;
                    def.MaximumAllowedValue = (double?)listItem.MaxValue;
                    break;
                case ChecklistItemType.AutoTemp:
                case ChecklistItemType.ManualTemp:
                case ChecklistItemType.ProbeTemp:
                case ChecklistItemType.Boolean:
                    def.MinimumAllowedValue = 0;
                    def.MaximumAllowedValue = 1;
                    break;

            }

            // CorrectiveActions is empty when CommonIssues is null.
            // FormatRiskFactorsIntoDescription then adds only the heading.
            def.CorrectiveActions = listItem?.ToAssessmentItemCorrectiveActionDefinitions(def) ?? new List<ChecklistItemCorrectiveActionDefinition>();
            // This overwrites the question text in Description with the text plus the risk-factor
            // block. The ?? above ensures the list passed in is never null.
            def.Description = FormatRiskFactorsIntoDescription(def.Description, def.CorrectiveActions);
            return def; 
        }

        /// <summary>
        /// Each common issue becomes a corrective action, with Issue as ExternalId and Name as
        /// Description, linked through def.Id as it stands at call time. The result is null when
        /// CommonIssues is null.
        /// </summary>
        private static IList<ChecklistItemCorrectiveActionDefinition> ToAssessmentItemCorrectiveActionDefinitions(this Question item, ChecklistItemDefinition def)
        {
            return item.CommonIssues?.Select((a) => new ChecklistItemCorrectiveActionDefinition
                {
                    ChecklistItemDefinitionId = def.Id,
                    ExternalId = a.Issue,
                    Description = a.Name
                }).ToList();
        }

        /// <summary>
        /// Appends a "Risk Factors:" block listing one line per corrective action after a blank
        /// line. For example, "Check" with one action "Dirty" gives "Check\n\nRisk Factors:\n -
        /// Dirty\n".
        /// </summary>
        private static string FormatRiskFactorsIntoDescription(string description, ICollection<ChecklistItemCorrectiveActionDefinition> riskFactors)
        {
            // Concatenation treats a null description as empty, so a null description gives
            // "\n\nRisk Factors:\n" followed by the action lines.
            var newDescription = description + "\n\n";
            newDescription += "Risk Factors:\n";
            foreach (var cad in riskFactors)
            {
                newDescription += " - " + cad.Description + "\n";
            }
            return newDescription;
        }

        /// <summary>
        /// listItem is used with '?.' for the image fields, but it is dereferenced directly in the
        /// initializer. A null item therefore throws here rather than producing an empty
        /// definition.
        /// </summary>
        private static ChecklistItemDefinition ToChecklistItemDefinition(this ListItem listItem)
        {

            var imageS3Key = listItem?.ListItemImageS3Key;
            var imageETag = listItem?.ListItemImageETag;
            var imageContentType = listItem?.ListItemImageContentType;
            var imageFilename = listItem?.ListItemImageFilename;
            
            // ExternalId is the numeric server id turned into a string by concatenation. ImageUrl
            // is null when Image, Mobile or Url is missing.
            var def = new ChecklistItemDefinition
                {
                    ExternalId = "" + listItem.Id,
                    Name = listItem.Name,
                    Description = listItem.Description,
                    Type = listItem.ItemType,
                    Location = listItem.Position,
                    ImageUrl = listItem.Image?.Mobile?.Url,
                    Required = listItem.IsRequired,
                    VersionId = listItem.VersionId,
                    IsAssessment = false
                };

            // An S3 key overrides the ImageUrl taken from Image.Mobile, and it also serves as
            // ImageId.
            if(!string.IsNullOrEmpty(imageS3Key))
            {
                // The S3 key takes the place of both the URL and the image id. The ETag, content
                // type and file name are copied only in this branch.
                def.ImageUrl = imageS3Key;
                def.ImageId = imageS3Key;
                def.ListItemImageS3Key = imageS3Key;
                def.ListItemImageETag = imageETag;
                def.ListItemImageContentType = imageContentType;
                def.ListItemImageFileName = imageFilename;
            
                // The extension comes from the content type first and from the file name only as a
                // fallback. For example, "image/png" gives ".png", while a null content type with
                // the file name "a.jpg" gives ".jpg".
                var imageExtension = ToExtensionFromContentType(imageContentType);
                if (string.IsNullOrEmpty(imageExtension) && !string.IsNullOrEmpty(imageFilename))
                {
                    imageExtension = Path.GetExtension(imageFilename);
                }

                def.ListItemImageExtension = imageExtension;
            }

            // The corrective-action and task-creator settings are copied only when Settings is
            // present. Otherwise those properties keep their defaults.
            if (listItem?.Settings != null)
            {
                var settings = listItem.Settings;
                def.TaskCreator = settings.TaskCreator;
                def.CorrectiveActionText = settings.CorrectiveActionText;
                def.CorrectiveActionImage = settings.CorrectiveActionImage;
                def.CorrectiveActionTextRequired = settings.CorrectiveActionTextRequired;
                def.CorrectiveActionImageRequired = settings.CorrectiveActionImageRequired;
            }

            // Only numeric and temperature items copy bounds from Metadata; other types keep null
            // bounds. Only MultipleChoice items build options.
            switch (def.Type)
            {
                case ChecklistItemType.Numeric:
                case ChecklistItemType.ManualTemp:
                case ChecklistItemType.ProbeTemp:
                case ChecklistItemType.AutoTemp:
                    def.MinimumAllowedValue = listItem.Metadata?.Minimum;
                    def.MaximumAllowedValue = listItem.Metadata?.Maximum;
                    break;

                case ChecklistItemType.MultipleChoice:
                    // Options are built only for MultipleChoice items. The field stays null when
                    // the server sends no options.
                    def.MultipleChoiceOptions = listItem.MultipleChoiceOptions?.ToChecklistItemMultipleChoiceOptions(listItem);
                    break;
            }

            // Unlike the assessment path, this has no ?? fallback, so an item without
            // CorrectiveAction keeps CorrectiveActions null.
            def.CorrectiveActions = listItem.CorrectiveAction?.ToChecklistItemCorrectiveActionDefinitions(listItem);
            

            // Whether names are present decides the branch for descriptions too. When
            // NameTranslations is null, any description translations are dropped and only "en" is
            // kept.
            if (listItem.NameTranslations != null)
            {
                def.LocalizedNames = listItem.NameTranslations.GetLocalTextValues(() => new LocalChecklistItemName());
                def.LocalizedNames.Add(new LocalChecklistItemName() { Locale = "en", Value = listItem.Name });

                // If NameTranslations is present but DescriptionTranslations is null,
                // LocalizedDescriptions starts empty and only "en" is added.
                def.LocalizedDescriptions = listItem.DescriptionTranslations?.GetLocalTextValues(() => new LocalChecklistItemDescription()) ?? new List<LocalChecklistItemDescription>();
                def.LocalizedDescriptions.Add(new LocalChecklistItemDescription() { Locale = "en", Value = listItem.Description });
            }
            else
            {
                def.LocalizedNames = new List<LocalChecklistItemName>
                    {
                        new LocalChecklistItemName { Locale = "en", Value = listItem.Name }
                    };

                def.LocalizedDescriptions = new List<LocalChecklistItemDescription>
                    {
                        new LocalChecklistItemDescription { Locale = "en", Value = listItem.Description }
                    };
            }
            
            // A Minimum and Maximum of -1 together mark a reversed boolean item. This check runs
            // for every item type, not only for booleans.
            def.IsBooleanReversed = listItem.Metadata?.Minimum == -1 && listItem.Metadata?.Maximum == -1;

            return def;
        }

        /// <summary>
        /// Maps a list item's corrective-action answers. Each answer is linked through item.Id, the
        /// server item id, and its numeric id is stored as a string.
        /// </summary>
        private static IList<ChecklistItemCorrectiveActionDefinition> ToChecklistItemCorrectiveActionDefinitions(this ListItemCorrectiveAction correctiveAction, ListItem item)
        {
            // If Answers is null, definitionList is empty.
            // TextTranslations is also dereferenced with no null check for each answer.
            var definitionList= correctiveAction.Answers?.Select((a) => new ChecklistItemCorrectiveActionDefinition
            {
                ChecklistItemDefinitionId = item.Id,
                ExternalId = "" + a.Id,
                Description = a.Text,
                LocalizedDescriptions = a.TextTranslations.GetLocalTextValues(() => new LocalChecklistItemCorrectiveActionDescription())
            }).ToList() ?? new List<ChecklistItemCorrectiveActionDefinition>();

            // The "en" entry is added after the translated entries. Each answer's English text is
            // its untranslated Text.
            foreach (var def in definitionList)
            {
                // The "en" value is read back from the Description set in the Select above, which
                // is the answer's Text.
                def.LocalizedDescriptions.Add(new LocalChecklistItemCorrectiveActionDescription { Locale = "en", Value = def.Description });
            }

            return definitionList;
        }

        /// <summary>
        /// Builds one interval definition. Schedule is dereferenced with no check. RTimes and
        /// ExTimes are joined with "|", so ["08:00","12:00"] gives "08:00|12:00", and a null array
        /// gives null. The interval id as a string links the schedule rows.
        /// </summary>
        private static ChecklistIntervalDefinition ToChecklistIntervalDefinition(this ListInterval interval, int listId)
        {
            return new ChecklistIntervalDefinition
            {
                ExternalId = "" + interval.Id,
                ChecklistDefinitionId = listId,
                StartTime = interval.Schedule.StartTime,
                EndTime = interval.Schedule.EndTime,
                AlertTime = interval.AlertTime,
                CanNotify = interval.CanNotify,
                ExtraTimes = interval.Schedule.RTimes != null ? string.Join("|", interval.Schedule.RTimes) : null,
                ExcludedTimes = interval.Schedule.ExTimes != null ? string.Join("|", interval.Schedule.ExTimes) : null,
                ChecklistIntervalSchedules = interval.Schedule.ToChecklistIntervalSchedule("" + interval.Id)
            };
        }

        private static IList<ChecklistIntervalSchedule> ToChecklistIntervalSchedule(this ListIntervalSchedule schedule, string externalIntervalId)
        {
            IList<ChecklistIntervalSchedule> intervalSchedules = new List<ChecklistIntervalSchedule>();
            // A schedule yields rows only when it has rules and the interval id is not empty. A
            // rule with an empty RuleType or no Day values yields nothing.
            if (schedule != null && schedule.Rules != null && !string.IsNullOrEmpty(externalIntervalId))
            {
                foreach (var rule in schedule.Rules)
                {
                    if (!string.IsNullOrEmpty(rule.RuleType))
                    {
                        var validations = rule.Validations;
                        if (validations != null && validations.Day != null && validations.Day.Length > 0)
                        {
                            // One row is made per entry in Day. HourOfDay is paired with a day by
                            // index and left null when it is shorter. For example, Day [1,3] with
                            // HourOfDay [9] gives (1,9) and (3,null).
                            for (int i = 0; i < validations.Day.Length; i++)
                            {
                                int? hourOfDay = null;
                                if(validations.HourOfDay != null && validations.HourOfDay.Length > i)
                                {
                                    hourOfDay = validations.HourOfDay[i];
                                }

                                // Every row from one rule repeats that rule's Interval, RuleType
                                // and WeekStart, and only Day and HourOfDay differ between rows.
                                var scheduleItem = new ChecklistIntervalSchedule
                                {
                                    ExternalIntervalId = externalIntervalId,
                                    Interval = rule.Interval,
                                    RuleType = rule.RuleType,
                                    WeekStart = rule.WeekStart,
                                    Day = validations.Day[i],
                                    HourOfDay = hourOfDay
                                };

                                intervalSchedules.Add(scheduleItem);
                            }
                        }
                    }
                }
            }

            return intervalSchedules;
        }

        /// <summary>
        /// Builds one MultipleChoiceOption per question. Each option gets its own list of localized
        /// names, with the translated entries first and "en" last.
        /// </summary>
        private static IList<MultipleChoiceOption> ToChecklistItemMultipleChoiceOptions(this string[] options, ListItem listItem)
        {
            IList<MultipleChoiceOption> list = new List<MultipleChoiceOption>();

            // The loop count comes from Questions, not from options, and options[i] is read at
            // each step. The options array therefore needs at least as many entries as Questions,
            // or the loop throws. Extra options are ignored.
            int numQuestions = listItem.Questions.Length;
            // localNames is replaced at every step of the loop, so no two options share a name
            // list.
            List<LocalMultipleChoiceName> localNames = null;

            for (int i = 0; i < numQuestions; i++)
            {
                var def = new MultipleChoiceOption();
                def.ChecklistItemDefinitionId = listItem.Id;
                localNames = new List<LocalMultipleChoiceName>();

                // A multiple-choice item without QuestionsTranslations gets only the "en" name.
                if (listItem.QuestionsTranslations != null)
                foreach (var itemTranslation in listItem?.QuestionsTranslations)
                {
                    var temp = new LocalMultipleChoiceName();
                    temp.Locale = itemTranslation.Key;
                    // The translated text is taken at the same index as the question. A blank
                    // entry falls back to the untranslated question text. A translation array
                    // shorter than Questions also falls back to the untranslated text.
                    temp.Value = i < itemTranslation.Value.Length && !string.IsNullOrEmpty(itemTranslation.Value[i]) ? itemTranslation.Value[i] : listItem.Questions[i];
                    localNames.Add(temp);
                }

                // The "en" entry always uses the untranslated question text at this index.
                LocalMultipleChoiceName nameTemp = new LocalMultipleChoiceName { Locale = "en", Value = listItem.Questions[i]};
                localNames.Add(nameTemp);

                // The option's Name is the server option at the same index as its question, while
                // the localized names hold the question text.
                def.Name = options[i];
                def.LocalNames = localNames;
                list.Add(def);
            }

            return list;
        }

        /// <summary>
        /// Turns an image content type into a file extension and returns null for anything else.
        /// For example, "application/pdf" gives null, so the caller falls back to the file name.
        /// ToLower uses the current culture.
        /// </summary>
        private static string ToExtensionFromContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
                return null;

            var normalizedContentType = contentType.Trim().ToLower();
            
            // Contains is used rather than StartsWith, so the subtype is whatever remains after
            // "image/" is removed. For example, " Image/JPEG " gives ".jpeg". Parameters such as
            // ";charset" would stay in the result.
            if (normalizedContentType.Contains("image/"))
            {
                var extension = normalizedContentType.Replace("image/", "");
                return $".{extension}";
            }

            return null;
        }

    }
}
