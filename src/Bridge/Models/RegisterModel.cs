namespace Bridge.Models
{
    /// <summary>
    /// Serialized as the JSON body of RegisterAsync.
    /// </summary>
    public class RegisterModel
    {
        public string Email { get; set; }

        public string Password { get; set; }

        public string ConfirmPassword { get; set; }
    }
}
