/*
 * Carries profile fields for both account kinds. The profile view models copy the editable fields
 * back before an update, and leave ID, UserID, Email and IsApproved as they were loaded.
 */
namespace Bridge.Models
{
    /// <summary>
    /// A promoter's profile; registering a retail store sends the same fields with Pharmacy.
    /// </summary>
    public class PromotersModel
    {
        public string ID { get; set; }

        public string UserID { get; set; }

        public string Email { get; set; }

        public string FirstName { get; set; }

        public string SecondName { get; set; }

        public string ThirdName { get; set; }

        public string FamilyName { get; set; }

        public string Phone { get; set; }

        public string Country { get; set; }

        public string Address { get; set; }

        public string IBAN { get; set; }

        public string PaymentMethod { get; set; }

        public string PayChar { get; set; }

        public string Pharmacy { get; set; }

        public bool IsApproved { get; set; }
    }
}
