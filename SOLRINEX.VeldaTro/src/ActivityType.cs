/*
 * Plain data holder for one activity type: Id, Name, ordering, key and icon strings, colour, two
 * nullable flags, add and update times, a default duration and a status code, all set by callers.
 */
using System;

namespace SOLRINEX.VeldaTro
{
    public class ActivityType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? OrderNr { get; set; }
        public string KeyString { get; set; }
        public string IconKey { get; set; }
        public bool? ActivityFlag { get; set; }
        public string Color { get; set; }
        public bool? IsCustomFlag { get; set; }
        public DateTime? AddTime { get; set; }
        public DateTime? UpdateTime { get; set; }
        public int? DefaultDuration { get; set; }
        public int? Status { get; set; }
    }
}
