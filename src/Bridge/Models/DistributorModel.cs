/*
 * Holds one distributor record as deserialized from the backend's JSON, plus three display
 * properties that raise change notifications through Prism's SetProperty, so a bound view restyles
 * an item when its selection changes. The constructor gives each new instance unselected, neutral
 * colours. DrugsService overrides these colours for the synthetic "All" entry it adds to the list.
 */
using Prism.Mvvm;

namespace Bridge.Models
{
    public class DistributorModel : BindableBase
    {
        private string _backgroundColor;
        private string _textColor;
        private bool _selected;
        public string UserID { get; set; }

        public string ProfessionsPracticingLicencePic { get; set; }

        public string ProfessionsPracticingLicenceType { get; set; }

        public string ID { get; set; }

        public string Address { get; set; }

        public string Country { get; set; }

        public string CommercialRegisterPic { get; set; }

        public string CommercialRegisterType { get; set; }

        public string Name { get; set; }

        public bool IsApproved { get; set; }

        public string Phone { get; set; }

        public string IBAN { get; set; }

        public string Email { get; set; }
        public string LogoPic { get; set; }
        public string LogoType { get; set; }
        public int CountsOfDrugs { get; set; }
        /// <summary>
        /// Lower-case view-state properties are not set by the server's payload unless it has
        /// matching keys. They exist so a list can highlight the chosen distributor.
        /// </summary>
        public string backgroundColor
        {
            get => _backgroundColor;

            set => SetProperty(ref _backgroundColor, value);
        }

        public string textColor
        {
            get => _textColor;

            set => SetProperty(ref _textColor, value);
        }

        public bool selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }

        /// <summary>
        /// Defaults are assigned through the setters, so they go through SetProperty like any later
        /// change. With no listeners attached yet, nothing observes these first assignments.
        /// </summary>
        public DistributorModel()
        {
            backgroundColor = "#EAEDF6";
            textColor = "#000000";
            selected = false;

        }
    }
}
