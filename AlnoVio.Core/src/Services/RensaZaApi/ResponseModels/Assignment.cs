/*
 * Deserializes a nested JSON assignment: an Assignment lists Designations, each Designation names
 * a user and the AssignedLocations under them, and each location lists its Employees. Users appear
 * at both levels under the same "cmUser", "cmUserName" and "cmUserEmail" keys.
 */
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class Assignment
    {
        [JsonProperty("assignmentId")]
        public string AssignmentId { get; set; }
        [JsonProperty("name")]
        public string AssignmentName { get; set; }
        [JsonProperty("designations")]
        public Designation[] Designations { get; set; }

    }

    public class Designation
    {
        [JsonProperty("cmUser")]
        public string User { get; set; }
        [JsonProperty("cmUserName")]
        public string UserName { get; set; }
        [JsonProperty("cmUserEmail")]
        public string UserEmail { get; set; }
        /// <summary>
        /// The JSON key is "locations" although the property is AssessmentLocations.
        /// </summary>
        [JsonProperty("locations")]
        public AssignedLocation[] AssessmentLocations { get; set; }
    }

    public class AssignedLocation
    {
        [JsonProperty("organization")]
        public string Organization { get; set; }
        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }
        [JsonProperty("address")]
        public string Address { get; set; }
        [JsonProperty("city")]
        public string City { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
        /// <summary>
        /// Address parts, including Zipcode, are plain strings with no format checks.
        /// </summary>
        [JsonProperty("zipcode")]
        public string Zipcode { get; set; }
        [JsonProperty("country")]
        public string Country { get; set; }
        [JsonProperty("employees")]
        public Employee[] Employees { get; set; }
    }
    
    public class Employee
    {
        /// <summary>
        /// Same "cmUser" key as Designation.User, exposed here as UserStringId; Role is a free-form
        /// string.
        /// </summary>
        [JsonProperty("cmUser")]
        public string UserStringId { get; set; }
        [JsonProperty("cmUserName")]
        public string EmployeeUserName { get; set; }
        [JsonProperty("cmUserEmail")]
        public string EmployeeUserEmail { get; set; }
        [JsonProperty("role")]
        public string Role { get; set; }
    }
}
