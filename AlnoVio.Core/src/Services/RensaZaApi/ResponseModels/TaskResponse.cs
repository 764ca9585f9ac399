/*
 * Describes tasks returned as a TaskGroup. Each TaskApi holds its title, description, creation
 * time, image paths, comments and TaskResponseApi replies, and each reply carries its own images.
 * Newtonsoft binds the snake_case keys and parses created_at values into DateTime.
 */
using System;
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class TaskGroup
    {
        [JsonProperty("tasks")]
        public TaskApi[] Tasks { get; set; }
    }

    public class TaskApi
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Group ids are strings here, while Location and Session store group_id as int, so
        /// comparing them needs a conversion.
        /// </summary>
        [JsonProperty("group_id")]
        public string GroupId { get; set; }

        /// <summary>
        /// An int, so a missing key reads as 0.
        /// </summary>
        [JsonProperty("response_action_answer_id")]
        public int ResponseActionAnswerId { get; set; }

        [JsonProperty("task_responses")]
        public TaskResponseApi[] TaskResponses { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("images")]
        public TaskImageApi[] Images { get; set; }

        [JsonProperty("comments")]
        public string[] Comments { get; set; }
    }

    public class TaskImageApi
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }
    }

    public class TaskResponseApi
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// TaskId is a string even though TaskApi.Id is an int, so matching a reply to its task
        /// needs a conversion.
        /// </summary>
        [JsonProperty("task_id")]
        public string TaskId { get; set; }

        [JsonProperty("group_id")]
        public string GroupId { get; set; }

        public string Body { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("images")]
        public ResponseImageApi[] Images { get; set; }
    }

    public class ResponseImageApi
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Binds to path by name, unlike TaskImageApi.Path, which names its key explicitly.
        /// </summary>
        public string Path { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }
    }

}
