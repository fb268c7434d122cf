using System;

namespace Bridge.Models
{
    /// <summary>
    /// One transaction of a report.
    /// </summary>
    public class ReportCommon
    {
        public string Name { get; set; }

        public double Amount { get; set; }

        public DateTime Date { get; set; }
    }
}
