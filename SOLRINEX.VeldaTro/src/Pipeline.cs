/*
 * Plain data holder for a pipeline: Id, Name, order, active state, add and update times, and a
 * DealProbability flag.
 */
using System;

namespace SOLRINEX.VeldaTro
{
    public class Pipeline
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public bool DealProbability { get; set; }
        public string url_title { get; set; }
        public int order_nr { get; set; }
        public bool active { get; set; }
        public DateTime add_time { get; set; }
        public DateTime update_time { get; set; }

    }
}
