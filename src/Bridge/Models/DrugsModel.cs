/*
 * Holds one product as the service sends it. The prices are doubles and every other field is a
 * string, and PriceFormat gives the display text.
 */
using System.Globalization;

namespace Bridge.Models
{
    public class DrugsModel
    {
        public string ID { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// PriceFormat shows this value using "G" with the invariant culture. The result has a dot
        /// and no grouping or trailing zeros whatever the device culture: 3 gives "JD 3" and
        /// 1234.50 gives "JD 1234.5".
        /// </summary>
        public double Price { get; set; }

        public double PriceBeforeDiscount { get; set; }

        public string DistributorID { get; set; }

        public string Logo { get; set; }

        public string ActiveIngredient { get; set; }

        public string SpecialInstructions { get; set; }

        public string Indication { get; set; }

        public string DosageRegimen { get; set; }

        public string PregnancyCategory { get; set; }

        public string Lactation { get; set; }

        public string MajorDrugDrugInteraction { get; set; }

        public string MajorAdverseEffect { get; set; }

        public string Strength { get; set; }

        public string DosageForm { get; set; }

        public string Status { get; set; }

        public string URL { get; set; }

        /// <summary>
        /// The price as the lists show it, e.g. "JD 2.5".
        /// </summary>
        public string PriceFormat => "JD " + Price.ToString("G", CultureInfo.InvariantCulture);
    }
}
