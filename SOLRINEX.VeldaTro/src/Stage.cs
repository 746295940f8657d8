/*
 * Plain data holder for a pipeline stage: Id, Name, an integer DealProbability, order, active and
 * rotten flags, a rotten_days count, the pipeline_id and timestamps.
 */
using System;

namespace SOLRINEX.VeldaTro
{
    public class Stage
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public int DealProbability { get; set; }
        public int order_nr { get; set; }
        public bool active_flag { get; set; }
        public int pipeline_id { get; set; }
        public bool rotten_flag { get; set; }
        public int rotten_days { get; set; }
        public DateTime add_time { get; set; }
        public DateTime update_time { get; set; }

    }
}
