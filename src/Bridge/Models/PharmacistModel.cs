namespace Bridge.Models
{
    /// <summary>
    /// A retail store's profile: the promoter's fields, Pharmacy holding the store's name.
    /// </summary>
    public class PharmacistModel : PromotersModel
    {
    }
}
