namespace Bridge.Helpers
{
    public static class Globals
    {
        /// <summary>
        /// The web service's address, without a trailing slash; the host points it at the service.
        /// </summary>
        public static string BASE_URL { get; set; } = "http://127.0.0.1:5000";
    }
}
