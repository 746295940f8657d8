/*
 * Plain data holder for a note: its Content, nullable ids of the deal, contact and company, add
 * and update times, pinning and active flags, and the last updating user id.
 */
using System;

namespace SOLRINEX.VeldaTro
{
    public class Note
    {
        public int? Id { get; set; }
        public int? DealId { get; set; }
        public int? ContactId { get; set; }
        public int? CompanyId { get; set; }
        public string Content { get; set; }
        public DateTime? AddTime { get; set; }
        public DateTime? UpdateTime { get; set; }
        public bool? PinnedToDealFlag { get; set; }

        public bool? active_flag { get; set; }
        public bool? pinned_to_person_flag { get; set; }
        public bool? pinned_to_organization_flag { get; set; }
        public int? last_Update_user_id { get; set; }
    }
}
