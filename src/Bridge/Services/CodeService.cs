/*
 * Calls the backend's /api/Code endpoints with GET requests carrying Settings.AccessToken as a
 * bearer token, and adds Settings.Email as the email parameter to all of them except
 * ReadCodePromoters. No method throws: exceptions are reported to Crashes and replaced with an
 * empty DrugsModel, an empty string or false.
 */
using Bridge.Helpers;
using Bridge.Models;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Bridge.Services
{
    public class CodeService
    {
        /// <summary>
        /// A non-2xx status or an exception returns a freshly constructed DrugsModel rather than
        /// null, so callers cannot use null to detect failure. Only a literal JSON null body
        /// produces null.
        /// </summary>
        public async Task<DrugsModel> GetInfoByCode(string code)
        {
            DrugsModel model = new DrugsModel();
            try
            {
                using HttpClient Client = new HttpClient();
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                var response = await Client.GetAsync(Globals.BASE_URL + string.Format("/api/Code/GetInfoByCode?code={0}&email={1}", Uri.EscapeDataString(code ?? ""), Uri.EscapeDataString(Settings.Email ?? "")));
                if (!response.IsSuccessStatusCode)
                {
                    return model;
                }
                string serialized = await response.Content.ReadAsStringAsync();
                model = JsonConvert.DeserializeObject<DrugsModel>(serialized);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return model;
        }

        /// <summary>
        /// The code argument is sent under the query key DrugsID. The server's JSON string is
        /// returned, or "" on any failure.
        /// </summary>
        public async Task<String> GenerateCodeForPromoters(String code)
        {
            string result = "";
            try
            {
                using HttpClient Client = new HttpClient();
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                var response = await Client.GetAsync(Globals.BASE_URL + string.Format("/api/Code/GenerateCodeForPromoters?DrugsID={0}&email={1}", Uri.EscapeDataString(code ?? ""), Uri.EscapeDataString(Settings.Email ?? "")));
                if (!response.IsSuccessStatusCode)
                {
                    return result;
                }
                string serialized = await response.Content.ReadAsStringAsync();
                result = JsonConvert.DeserializeObject<String>(serialized);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return result;
        }

        /// <summary>
        /// Unlike the other calls here, this one sends no email, so only the code and the bearer
        /// token go with the request.
        /// </summary>
        public async Task<DrugsModel> ReadCodePromoters(String code)
        {
            DrugsModel model = new DrugsModel();
            try
            {
                using HttpClient Client = new HttpClient();
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                var response = await Client.GetAsync(Globals.BASE_URL + string.Format("/api/Code/ReadCodePromoters?code={0}", Uri.EscapeDataString(code ?? "")));
                if (!response.IsSuccessStatusCode)
                {
                    return model;
                }
                string serialized = await response.Content.ReadAsStringAsync();
                model = JsonConvert.DeserializeObject<DrugsModel>(serialized);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return model;
        }

        /// <summary>
        /// The first argument goes out as code and drugCode as CodeFromPharmacist. Success means
        /// the returned string parses to an integer of at least 1: "2" gives true and "0" gives
        /// false. A non-numeric value such as "abc" makes Convert.ToInt32 throw, and the catch
        /// returns false.
        /// </summary>
        public async Task<bool> SendCodePromoters(String code,String drugCode)
        {
            Boolean result = false;
            try
            {
                using HttpClient Client = new HttpClient();
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                var response = await Client.GetAsync(Globals.BASE_URL + string.Format("/api/Code/SendCodePromoters?code={0}&email={1}&CodeFromPharmacist={2}", Uri.EscapeDataString(code ?? ""), Uri.EscapeDataString(Settings.Email ?? ""), Uri.EscapeDataString(drugCode ?? "")));
                if (!response.IsSuccessStatusCode)
                {
                    return result;
                }

                string serialized = await response.Content.ReadAsStringAsync();
                string res = JsonConvert.DeserializeObject<String>(serialized);
                // Convert.ToInt32 throws a FormatException on "", so empty and null answers are
                // mapped to "0" and count as failure instead of reaching the catch.
                if (string.IsNullOrEmpty(res))
                { res = "0"; }
                if (Convert.ToInt32(res) >= 1)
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
