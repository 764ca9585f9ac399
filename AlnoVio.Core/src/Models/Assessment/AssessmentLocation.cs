/*
 * Stored location row for assessments, holding name, organization, address and user fields, with
 * Organization indexed for lookups on that column. RefreshStoreInfo turns a location and an
 * optional employee list into a multi-line display text.
 */
using System.Collections.Generic;
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models.Assessment
{
    public class AssessmentLocation : EntityBase
    {
        public string Name { get; set; }

        [Indexed]
        public string Organization { get; set; }

        public string OrganizationName { get; set; }

        public string MobileAssessmentString { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zipcode { get; set; }
        public string Country { get; set; }

        /// <summary>
        /// SQLite ignores this property, so employees are neither saved nor loaded with the
        /// location.
        /// </summary>
        [Ignore]
        public IList<AssessmentEmployee> Employees { get; set; }

        public string UserName { get; set; }

        public string UserEmail { get; set; }
        public string User { get; set; }

        /// <summary>
        /// A null location yields only the separators and the label, because the null-conditional
        /// parts concatenate as empty strings. Each employee adds a line such as "Manager: A" after
        /// the blank line that follows the specialist line.
        /// </summary>
        public static string RefreshStoreInfo(AssessmentLocation SelectedLocation, List<AssessmentEmployee> Emps = null)
        {
            string text = SelectedLocation?.Address + "\n" +
                SelectedLocation?.City + ","
                + SelectedLocation?.State + " "
                + SelectedLocation?.Zipcode + " - ("
                + SelectedLocation?.Country + ")\n"
                + "Field Specialist: "
                + SelectedLocation?.UserName + "\n\n";

            if (Emps != null)
            {
                string EmpRoles = "";
                foreach (var emp in Emps)
                {
                    EmpRoles = EmpRoles + emp.Role + ": " + emp.Username + "\n";
                }

                text = text + EmpRoles;

            }

            return text;
        }

    }
}
