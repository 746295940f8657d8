/*
 * Plain data holder for a deal: title, value and currency, links to company, contact, user, stage
 * and pipeline, a DealOppStatus, probability, expected close date and description.
 */
using System;

namespace SOLRINEX.VeldaTro
{
    public class DealOpportunity
    {
        public int Id { get; set; }
        public DateTime? AddTime { get; set; }

        public string Title { get; set; }
        /// <summary>
        /// Value is nullable, so an unset amount stays null rather than zero; CompanyId and
        /// ContactId work the same way.
        /// </summary>
        public decimal? Value { get; set; }
        public int? CompanyId { get; set; }

        public int? ContactId { get; set; }
        public int StageId { get; set; }

        public DealOppStatus Status { get; set; }

        public string Currency { get; set; }
        public int UserId { get; set; }
        public string cc_email { get; set; }
        public int? Probability { get; set; }
        public bool ProbablityChange { get; set; }
        public bool PipelineChange { get; set; }
        public DateTime? ExpectedCloseDate { get; set; }
        public int? PipelineId { get; set; }
        public string Description { get; set; }


    }
}
