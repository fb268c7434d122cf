namespace Bridge.Models
{
    /// <summary>
    /// The outcome of LoginAsync: data when success is true, error otherwise.
    /// </summary>
    public class LoginModel
    {
        public bool success { get; set; }

        public LoginSuccessModel data { get; set; }

        public LoginErrorModel error { get; set; }
    }

    /// <summary>
    /// The token endpoint's reply to accepted credentials.
    /// </summary>
    public class LoginSuccessModel
    {
        public string access_token { get; set; }

        public string token_type { get; set; }

        public int expires_in { get; set; }

        public string userName { get; set; }
    }

    /// <summary>
    /// The token endpoint's reply to refused credentials.
    /// </summary>
    public class LoginErrorModel
    {
        public string error { get; set; }

        public string error_description { get; set; }
    }
}
