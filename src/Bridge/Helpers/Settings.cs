/*
 * Reads and writes four account strings in Application.Current.Properties, keyed by the property
 * names. Application.Current must exist before any of them is touched.
 */
using Xamarin.Forms;

namespace Bridge.Helpers
{
    /// <summary>
    /// The signed-in account, kept in the application's properties; a value never set reads as "".
    /// </summary>
    public static class Settings
    {
        public static string AccessToken { get => Get(nameof(AccessToken)); set => Set(nameof(AccessToken), value); }

        public static string Email { get => Get(nameof(Email)); set => Set(nameof(Email), value); }

        public static string Password { get => Get(nameof(Password)); set => Set(nameof(Password), value); }

        public static string AccountType { get => Get(nameof(AccountType)); set => Set(nameof(AccountType), value); }

        /// <summary>
        /// A stored value that is not a string also reads as "", so callers test with IsNullOrEmpty
        /// instead of checking for null.
        /// </summary>
        static string Get(string key) =>
            Application.Current.Properties.TryGetValue(key, out var value) ? value as string ?? "" : "";

        static void Set(string key, string value) => Application.Current.Properties[key] = value;
    }
}
