/*
 * Holds one activity record as plain auto-properties with no behaviour of its own. It carries an
 * Id, a due date with a time flag, a type, title, note and done state, and links to a user, deal,
 * person, organisation, company, assignee and creator. It also carries timestamps and display
 * names, and callers fill and read every member.
 */
using System;

namespace SOLRINEX.VeldaTro
{
    public class Activity
    {
        public int Id { get; set; }
        public DateTime? DueDate { get; set; }
        public bool DueTimeSet { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Done is nullable, so an unknown state stays null rather than reading as false.
        /// </summary>
        public bool? Done { get; set; }
        public int? UserId { get; set; }
        public int? DealId { get; set; }
        public TimeSpan? duration { get; set; }
        public int? AssigneeId { get; set; }
        public DateTime? AssignedDate { get; set; }
        public int? company_id { get; set; }
        public string reference_type { get; set; }
        public int? reference_id { get; set; }
        public DateTime? add_time { get; set; }
        public DateTime? marked_as_done_time { get; set; }
        public int? org_id { get; set; }
        public bool active_flag { get; set; }
        public int? person_id { get; set; }
        public DateTime? update_time { get; set; }
        public string person_name { get; set; }
        public string org_name { get; set; }
        public string deal_title { get; set; }
        public int? created_by_user_id { get; set; }
        public string owner_name { get; set; }
        public string person_dropbox_bcc { get; set; }
        public string deal_dropbox_bcc { get; set; }

    }
}
