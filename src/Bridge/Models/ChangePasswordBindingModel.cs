namespace Bridge.Models
{
    /// <summary>
    /// Serialized as the JSON body of ChangePasswordAsync, so the property names are the JSON keys.
    /// </summary>
    public class ChangePasswordBindingModel
    {
        public string OldPassword { get; set; }

        public string NewPassword { get; set; }

        public string ConfirmPassword { get; set; }
    }
}
