/*
 * Fetches drug lists, distributors, balances and reports for the signed-in user, each call on its
 * own HttpClient with Settings.AccessToken as a bearer token. No method throws: failures are
 * reported to Crashes and the method returns an empty collection, an empty list or "".
 * GetAllDistributor and GetAllDrugs are linked through the id "-1". The distributor list starts
 * with an "All" entry carrying that ID, and GetAllDrugs turns "-1" into an empty id parameter
 * before sending.
 */
using Bridge.Helpers;
using Bridge.Models;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Bridge.Services
{
    public class DrugsService
    {
        /// <summary>
        /// Both filters are escaped and null becomes empty. For example, id "-1" with name "pan"
        /// requests ?name=pan&amp;id=. The method returns an empty collection on a non-2xx status
        /// or an exception.
        /// </summary>
        public async Task<ObservableCollection<DrugsModel>> GetAllDrugs(string id, string name = "")
        {
            ObservableCollection<DrugsModel> model = new ObservableCollection<DrugsModel>();
            try
            {
                // This mapping is what lets the "All" entry from GetAllDistributor be passed
                // straight through as the selected distributor's ID.
                if (id=="-1")
                {
                    id = "";
                }
                using HttpClient Client = new HttpClient();
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                var response = await Client.GetAsync(string.Format("{0}/api/Drugs/GetAllDrugs?name={1}&id={2}", Globals.BASE_URL,Uri.EscapeDataString(name ?? ""),Uri.EscapeDataString(id ?? "")));
                if (!response.IsSuccessStatusCode)
                {
                    return model;
                }
                string serialized = await response.Content.ReadAsStringAsync();
                model = JsonConvert.DeserializeObject<ObservableCollection<DrugsModel>>(serialized);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return model;
        }
        /// <summary>
        /// Returns the server's distributors with a synthetic "All" entry at index 0. On a non-2xx
        /// status or an exception the collection is empty, with no "All" entry.
        /// </summary>
        public async Task<ObservableCollection<DistributorModel>> GetAllDistributor()
        {
            ObservableCollection<DistributorModel> model = new ObservableCollection<DistributorModel>();
            try
            {
                using HttpClient Client = new HttpClient();
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                var response = await Client.GetAsync(string.Format("{0}/api/Distributor/GetDistributor", Globals.BASE_URL));
                if (!response.IsSuccessStatusCode)
                {
                    return model;
                }
                string serialized = await response.Content.ReadAsStringAsync();
                model = JsonConvert.DeserializeObject<ObservableCollection<DistributorModel>>(serialized);
                // The entry is inserted only after deserialization succeeds. Its selected flag and
                // highlight colours override the constructor defaults, so it starts out as the
                // chosen item. Its ID "-1" is the value GetAllDrugs maps to an empty id.
                model.Insert(0, new DistributorModel { ID = "-1", Name = "All", LogoPic = "product.png",selected=true, backgroundColor = "#F4C03E", textColor = "#FFFFFF" });
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return model;
        }

        /// <summary>
        /// Posts an empty JSON body with Settings.Email as the username query value and returns the
        /// server's JSON string unchanged, or "" on any failure.
        /// </summary>
        public async Task<String> GetAmountPromoter()
        {
            String result = "";
            try
            {
                using HttpClient Client = new HttpClient();
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                HttpContent content = new StringContent("");
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var response = await Client.PostAsync(Globals.BASE_URL + string.Format("/api/Promoters/GetAmount?username={0}", Uri.EscapeDataString(Settings.Email ?? "")), content);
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
        /// Same as GetAmountPromoter but against the pharmacist endpoint, again keyed by
        /// Settings.Email.
        /// </summary>
        public async Task<String> GetAmountPharmacist()
        {
            String result = "";
            try
            {
                using HttpClient Client = new HttpClient();
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                HttpContent content = new StringContent("");
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var response = await Client.PostAsync(Globals.BASE_URL + string.Format("/api/Pharmacist/GetAmount?username={0}", Uri.EscapeDataString(Settings.Email ?? "")), content);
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
        /// The start and end dates are passed through as the caller formats them, changed only by
        /// escaping. Unlike the GetAmount calls, no username is sent, so only the bearer header
        /// goes with the dates. Returns an empty list on any failure.
        /// </summary>
        public async Task<List<ReportCommon>> GetReportPharmacist(string sDate,string eDate)
        {
            List<ReportCommon> result = new List<ReportCommon>();
            try
            {
                using HttpClient Client = new HttpClient();
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                HttpContent content = new StringContent("");
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var response = await Client.PostAsync(Globals.BASE_URL + string.Format("/api/Pharmacist/GetReport?startdate={0}&enddate={1}", Uri.EscapeDataString(sDate ?? ""),Uri.EscapeDataString(eDate ?? "")), content);
                if (!response.IsSuccessStatusCode)
                {
                    return result;
                }
                string serialized = await response.Content.ReadAsStringAsync();
                result = JsonConvert.DeserializeObject<List<ReportCommon>>(serialized);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return result;
        }

        /// <summary>
        /// Promoter counterpart of GetReportPharmacist, with the same date handling and the same
        /// empty-list result on failure.
        /// </summary>
        public async Task<List<ReportCommon>> GetReportPromoter(string sDate, string eDate)
        {
            List<ReportCommon> result = new List<ReportCommon>();
            try
            {
                using HttpClient Client = new HttpClient();
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", Settings.AccessToken);
                HttpContent content = new StringContent("");
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var response = await Client.PostAsync(Globals.BASE_URL + string.Format("/api/Promoters/GetReport?startdate={0}&enddate={1}", Uri.EscapeDataString(sDate ?? ""), Uri.EscapeDataString(eDate ?? "")), content);
                if (!response.IsSuccessStatusCode)
                {
                    return result;
                }
                string serialized = await response.Content.ReadAsStringAsync();
                result = JsonConvert.DeserializeObject<List<ReportCommon>>(serialized);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return result;
        }
    }
}
