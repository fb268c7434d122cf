/*
 * Two account kinds, with the implicit values Promoters 0 and Pharmacist 1.
 */
namespace Bridge.Models
{
    public enum AccountType
    {
        Promoters,
        Pharmacist
    }
}
