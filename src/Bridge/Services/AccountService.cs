/*
 * Wraps the account endpoints under Globals.BASE_URL: login, registration, adding, reading and
 * updating pharmacists and promoters, deleting users, and changing or resetting passwords. Each
 * method creates and disposes its own HttpClient. Every method except LoginAsync, RegisterAsync
 * and the two Add methods sends Settings.AccessToken as a bearer header, and LoginAsync does not
 * write anything to Settings itself. No method throws: each catches any exception, reports it with
 * Crashes.TrackError and returns a failure value instead. Several endpoints signal success with a
 * JSON string body of "1" rather than with the status code.
 */
using Bridge.Helpers;
using Bridge.Models;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Bridge.Services
{
    public class AccountService
    {
        /// <summary>
        /// Posts a form-encoded password grant to /Token and reports the outcome in model.success.
        /// On a 2xx status the body is parsed into data; otherwise it is parsed into error.
        /// Whichever field was not filled keeps its default, so callers should check success before
        /// reading either.
        /// </summary>
        public async Task<LoginModel> LoginAsync(string username, string password)
        {
            var model = new LoginModel();
            try
            {
                // The keys are sent exactly as written, so renaming them changes what the token
                // endpoint receives; grant_type is fixed to "password".
                var pairs = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair< string, string >( "Username", username ),
                    new KeyValuePair< string, string >( "Password", password ),
                    new KeyValuePair< string, string >( "grant_type", "password" )
                };
                using HttpClient Client = new HttpClient();
                HttpContent content = new FormUrlEncodedContent(pairs);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                HttpResponseMessage response = await Client.PostAsync(Globals.BASE_URL + "/Token", content);
                string serialized = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    model.data = JsonConvert.DeserializeObject<LoginSuccessModel>(serialized);
                    model.success = true;
                }
                else
                {
                    // A failing status whose body is not error JSON makes this line throw, and the
                    // catch below turns it into the generic error.
                    model.error = JsonConvert.DeserializeObject<LoginErrorModel>(serialized);
                    model.success = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a network failure or an unparsable body, is reported to
                // the caller as a failure of its own, not as a rejected login.
                Crashes.TrackError(ex);
                model.success = false;
                model.error = new LoginErrorModel() {
                    error = "error occured",
                    error_description = "Oops! Something went wrong."
                };
            }
            return model;
        }

        /// <summary>
        /// Sends the model as JSON with no bearer header. The result depends on the status code
        /// alone, so any validation message in the body does not reach the caller.
        /// </summary>
        public async Task<Boolean> RegisterAsync(RegisterModel model)
        {
            using HttpClient client = new HttpClient();
            try
            {

                string json = JsonConvert.SerializeObject(model);
                HttpContent content = new StringContent(json);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(Globals.BASE_URL + "/api/Account/Register", content);
                string result = await response.Content.ReadAsStringAsync();
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return false;
            }

        }

        /// <summary>
        /// The body is deserialized as a JSON string and returned as is, without checking the
        /// status code. A non-string body throws inside DeserializeObject and yields "", as does
        /// any network failure. It takes a PromotersModel, like AddPromotersAsync.
        /// </summary>
        public async Task<string> AddPharmacistAsync(PromotersModel model)
        {
            string result = "";
            using HttpClient client = new HttpClient();
            try
            {
                string json = JsonConvert.SerializeObject(model);
                HttpContent content = new StringContent(json);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(Globals.BASE_URL + "/api/Pharmacist/AddPharmacist", content);
                string serialized = await response.Content.ReadAsStringAsync();
                result = JsonConvert.DeserializeObject<string>(serialized);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return result;
        }

        /// <summary>
        /// Same flow as AddPharmacistAsync, posted to the promoters endpoint: the server's string
        /// is returned, or "" after an exception.
        /// </summary>
        public async Task<string> AddPromotersAsync(PromotersModel model)
        {
            string result = "";
            using HttpClient client = new HttpClient();
            try
            {
                string json = JsonConvert.SerializeObject(model);
                HttpContent content = new StringContent(json);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(Globals.BASE_URL + "/api/Promoters/AddPromoters", content);
                string serialized = await response.Content.ReadAsStringAsync();
                result = JsonConvert.DeserializeObject<string>(serialized);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return result;
        }

        public async Task<PromotersModel> GetPromoterAsync(string username)
        {
            try
            {
                using HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                HttpContent content = new StringContent("");
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(string.Format("{0}/api/Promoters/GetPromoters?username={1}", Globals.BASE_URL, Uri.EscapeDataString(username ?? "")), content);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                string serialized = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<PromotersModel>(serialized);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }

        /// <summary>
        /// Same shape as GetPromoterAsync against the pharmacist endpoint, deserializing into
        /// PharmacistModel and returning null on any failure.
        /// </summary>
        public async Task<PharmacistModel> GetPharmacistAsync(string username)
        {
            try
            {
                using HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                HttpContent content = new StringContent("");
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(string.Format("{0}/api/Pharmacist/GetPharmacist?username={1}", Globals.BASE_URL, Uri.EscapeDataString(username ?? "")), content);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                string serialized = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<PharmacistModel>(serialized);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }

        /// <summary>
        /// Success means the body deserializes to the string "1". The status code is not checked,
        /// so a body of "0" or an error message returns false. A body that is not a JSON string
        /// throws and also ends as false.
        /// </summary>
        public async Task<Boolean> UpdatePharmacistAsync(PharmacistModel model)
        {
            Boolean result = false;
            using HttpClient client = new HttpClient();
            try
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                string json = JsonConvert.SerializeObject(model);
                HttpContent content = new StringContent(json);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(Globals.BASE_URL + "/api/Pharmacist/UpdatePharmacist", content);
                string serialized = await response.Content.ReadAsStringAsync();
                string id = JsonConvert.DeserializeObject<string>(serialized);
                if (id == "1")
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return result;
        }

        /// <summary>
        /// Mirrors UpdatePharmacistAsync for promoters: true only when the server answers with the
        /// string "1".
        /// </summary>
        public async Task<Boolean> UpdatePromotersAsync(PromotersModel model)
        {
            Boolean result = false;
            using HttpClient client = new HttpClient();
            try
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                string json = JsonConvert.SerializeObject(model);
                HttpContent content = new StringContent(json);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(Globals.BASE_URL + "/api/Promoters/UpdatePromoters", content);
                string serialized = await response.Content.ReadAsStringAsync();
                string id = JsonConvert.DeserializeObject<string>(serialized);
                if (id == "1")
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return result;
        }

        /// <summary>
        /// Returns false at once on a non-2xx status. Otherwise it returns true only when the body
        /// is the string "1", so a 2xx answer with any other value still reports failure.
        /// </summary>
        public async Task<Boolean> DeleteUserAsync(string username)
        {
            Boolean result = false;
            using HttpClient client = new HttpClient();
            try
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                HttpContent content = new StringContent("");
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(string.Format("{0}/api/Users/DeleteUser?username={1}", Globals.BASE_URL, Uri.EscapeDataString(username ?? "")), content);
                if (!response.IsSuccessStatusCode)
                {
                    return result;
                }
                var id = JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync());
                if(id == "1")
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return result;
        }

        /// <summary>
        /// The serialized property names of ChangePasswordBindingModel form the request body.
        /// Success is decided by the status code alone, and the body is not inspected.
        /// </summary>
        public async Task<Boolean> ChangePasswordAsync(ChangePasswordBindingModel model)
        {
            Boolean result = false;
            using HttpClient client = new HttpClient();
            try
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                string json = JsonConvert.SerializeObject(model);
                HttpContent content = new StringContent(json);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(Globals.BASE_URL + "/api/Account/ChangePassword", content);
                string serialized = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return result;
        }

        /// <summary>
        /// The username argument is sent under the query key email. The body is read as an integer
        /// and any positive value counts as success: "3" gives true, "0" gives false, and a
        /// non-numeric body throws and gives false.
        /// </summary>
        public async Task<Boolean> ResetPasswordAsync(string username)
        {
            Boolean result = false;
            using HttpClient client = new HttpClient();
            try
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                HttpContent content = new StringContent("");
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(string.Format("{0}/api/Users/RestPassword?email={1}", Globals.BASE_URL, Uri.EscapeDataString(username ?? "")), content);
                if (!response.IsSuccessStatusCode)
                {
                    return result;
                }
                var id = JsonConvert.DeserializeObject<int>(await response.Content.ReadAsStringAsync());
                if (id > 0)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return result;
        }

        /// <summary>
        /// The email, new password and code all travel in the query string, each escaped, with null
        /// sent as an empty value. Success requires a 2xx status and a body equal to the string
        /// "1".
        /// </summary>
        public async Task<Boolean> ForgetPasswordAsync(string username, string password, string code)
        {
            Boolean result = false;
            using HttpClient client = new HttpClient();
            try
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                HttpContent content = new StringContent("");
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(string.Format("{0}/api/Users/ForgetPassword?email={1}&newpassword={2}&code={3}", Globals.BASE_URL, Uri.EscapeDataString(username ?? ""), Uri.EscapeDataString(password ?? ""), Uri.EscapeDataString(code ?? "")), content);
                if (!response.IsSuccessStatusCode)
                {
                    return result;
                }
                string id = JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync());
                if (id == "1")
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return result;
        }
    }
}
