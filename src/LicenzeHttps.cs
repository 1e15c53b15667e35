/*
 * Exchanges license data with a remote service over HTTPS using JSON. Each public method fills one
 * of the data-contract classes below and passes it, with a relative path, to the private generic
 * invia. invia posts it to the caller's base URL, checks the status and content type, and
 * deserializes the reply. Leggi turns the reply into a Dashbord record. Registra, Allinea and Ping
 * discard the reply, so their only outcome is returning normally or an exception from invia. One
 * HttpClient created in the static constructor serves every call, and each call blocks the calling
 * thread until the reply arrives.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Service
{
    /// <summary>
    /// Client HTTPS del Dashboard: usato dal DravaRia installato presso
    /// ogni cliente per leggere, registrare, allineare e verificare le
    /// licenze.
    /// </summary>
    public static class LicenzeHttps
    {
        public const string UrlPredefinito = "https://update.licenze.example/api/";

        /// <summary>
        /// Shared by every request the class sends. A request that exceeds the 30-second timeout
        /// ends with an exception that propagates out of invia and the public method that called
        /// it.
        /// </summary>
        private static readonly HttpClient _http;

        /// <summary>
        /// Runs once, before the first member of the class is used, so both settings are in place
        /// before any request is sent.
        /// </summary>
        static LicenzeHttps()
        {
            // The |= adds TLS 1.2 to the protocols already enabled for the whole process rather
            // than replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // Una sola istanza per tutto il processo
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Legge la licenza per activation key + PC. Restituisce null se
        /// la licenza non è presente lato Server.
        /// </summary>
        public static DbManager.DbOperatons.Dashbord Leggi(string urlApi, string activationKey, string pcName)
        {
            var r = invia<ChiaveLicenzaHttps, RigaLicenzaHttps>(urlApi,
                "licenza/leggi",
                new ChiaveLicenzaHttps { ActivationKey = activationKey, PcName = pcName });

            // Leggi returns null both when the reply deserializes to null and when Trovata is
            // false, so callers cannot tell those cases apart. The other reply fields are not read
            // in either case.
            if (r == null || !r.Trovata)
                return null;

            // ActivationKey and PcName come from the arguments, not from the reply. Only the
            // fields assigned below are filled; the rest of the record keeps its defaults.
            var l = new DbManager.DbOperatons.Dashbord();
            l.ActivationKey = activationKey;
            l.PcName = pcName;
            l.Registration = r.Registration;
            l.Demo = r.Demo;
            l.IsUnlimited = r.IsUnlimited;
            l.Expiration = r.Expiration;
            l.Enabled = r.Enabled;
            l.Mobile = r.Mobile;
            l.LicenseType = r.LicenseType;
            l.MaxCash = r.MaxCash;
            l.RetailEnabled = r.RetailEnabled;
            l.RestaurantEnabled = r.RestaurantEnabled;
            l.MaxWaiterDevices = r.MaxWaiterDevices;
            l.MaxKitchenDevices = r.MaxKitchenDevices;
            l.MaxTableDevices = r.MaxTableDevices;
            l.MaxTotemDevices = r.MaxTotemDevices;
            return l;
        }

        /// <summary>
        /// Every field of l is read directly, so a null l throws before any request is sent. The
        /// whole record is transmitted, including both license strings and the text forms of the
        /// dates.
        /// </summary>
        public static void Registra(string urlApi, DbManager.DbOperatons.Dashbord l)
        {
            invia<NuovaLicenzaHttps, EsitoLicenzaHttps>(urlApi,
                "licenza/registra",
                new NuovaLicenzaHttps {
                    ActivationKey = l.ActivationKey,
                    PcName = l.PcName,
                    Registration = l.Registration,
                    RegistrationTxt = l.RegistrationTxt,
                    Demo = l.Demo,
                    IsUnlimited = l.IsUnlimited,
                    Expiration = l.Expiration,
                    ExpirationTxt = l.ExpirationTxt,
                    LastPing = l.LastPing,
                    License = l.License,
                    ClearLicense = l.ClearLicense,
                    Description = l.Description,
                    Mobile = l.Mobile,
                    LicenseType = l.LicenseType,
                    MaxCash = l.MaxCash,
                    RetailEnabled = l.RetailEnabled,
                    RestaurantEnabled = l.RestaurantEnabled,
                    MaxWaiterDevices = l.MaxWaiterDevices,
                    MaxKitchenDevices = l.MaxKitchenDevices,
                    MaxTableDevices = l.MaxTableDevices,
                    MaxTotemDevices = l.MaxTotemDevices
                });
        }

        /// <summary>
        /// Only the key, PC name, both license strings and LastPing are transmitted; the other
        /// fields of l do not reach the service.
        /// </summary>
        public static void Allinea(string urlApi, DbManager.DbOperatons.Dashbord l)
        {
            invia<AllineaLicenzaHttps, EsitoLicenzaHttps>(urlApi,
                "licenza/allinea",
                new AllineaLicenzaHttps {
                    ActivationKey = l.ActivationKey,
                    PcName = l.PcName,
                    ClearLicense = l.ClearLicense,
                    License = l.License,
                    LastPing = l.LastPing
                });
        }

        /// <summary>
        /// Sends the identifying pair plus lastPing; the EsitoLicenzaHttps reply is discarded.
        /// </summary>
        public static void Ping(string urlApi, string activationKey, string pcName, long lastPing)
        {
            invia<PingLicenzaHttps, EsitoLicenzaHttps>(urlApi,
                "licenza/ping",
                new PingLicenzaHttps { ActivationKey = activationKey, PcName = pcName, LastPing = lastPing });
        }

        /// <summary>
        /// Shared request path for the four public methods: normalize the URL, serialize the
        /// request, post synchronously, validate the reply, then deserialize it.
        /// </summary>
        private static TRisposta invia<TRichiesta, TRisposta>(string urlApi,
                                                              string percorso,
                                                              TRichiesta richiesta)
        {
            // A null or whitespace-only urlApi becomes empty and raises ArgumentException before
            // any network activity.
            string baseUrl = (urlApi ?? "").Trim();
            if (baseUrl.Length == 0) throw new ArgumentException("Indirizzo del servizio licenze mancante.");
            // A base ending in "api" becomes "api/" here, so "licenza/leggi" is appended as
            // "api/licenza/leggi" rather than "apilicenza/leggi".
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            string url = baseUrl + percorso;

            string corpo;
            using (var ms = new MemoryStream())
            {
                // Writes UTF-8 JSON into the stream. It is decoded to a string only because
                // StringContent takes text, and it is re-encoded as UTF-8 below.
                new DataContractJsonSerializer(typeof(TRichiesta)).WriteObject(ms, richiesta);
                corpo = Encoding.UTF8.GetString(ms.ToArray());
            }

            // GetResult blocks the calling thread. If the request fails or times out, the original
            // exception is thrown instead of an AggregateException.
            using (var content = new StringContent(corpo, Encoding.UTF8, "application/json"))
            using (var resp = _http.PostAsync(url, content).GetAwaiter().GetResult())
            {
                // Any non-2xx status becomes a WebException carrying the URL, the numeric code and
                // the reason phrase, and the body is not read.
                if (!resp.IsSuccessStatusCode)
                    throw new WebException($"{url}: risposta {(int)resp.StatusCode} {resp.ReasonPhrase}");
                // A missing Content-Type header yields "", which fails the check below. Any media
                // type containing the lowercase text "json" passes.
                var tipo = resp.Content.Headers.ContentType?.MediaType ?? "";
                if (!tipo.Contains("json"))
                    throw new InvalidDataException($"{url}: risposta non JSON ({tipo}).");
                using (var risposta = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                {
                    // JSON members missing from the reply keep their defaults. For example, a body
                    // without "Trovata" gives false, and Leggi then returns null.
                    return (TRisposta)new DataContractJsonSerializer(typeof(TRisposta)).ReadObject(risposta);
                }
            }
        }
    }

    /// <summary>
    /// Request body for Leggi. Each Name fixes the JSON key, so renaming a property leaves the wire
    /// format unchanged as long as the Name stays the same.
    /// </summary>
    [DataContract]
    [global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class ChiaveLicenzaHttps
    {
        [DataMember(Name = "ActivationKey")]
        public string ActivationKey { get; set; }

        [DataMember(Name = "PcName")]
        public string PcName { get; set; }
    }

    /// <summary>
    /// Reply for Leggi. Trovata decides whether the other members are used at all.
    /// </summary>
    [DataContract]
    [global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class RigaLicenzaHttps
    {
        [DataMember(Name = "Trovata")]
        public bool Trovata { get; set; }

        [DataMember(Name = "Registration")]
        public long Registration { get; set; }

        [DataMember(Name = "Demo")]
        public bool Demo { get; set; }

        [DataMember(Name = "IsUnlimited")]
        public bool IsUnlimited { get; set; }

        [DataMember(Name = "Expiration")]
        public long? Expiration { get; set; }

        [DataMember(Name = "Enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// The nullable members can arrive as null or be absent, and Leggi copies them into the
        /// record unchanged.
        /// </summary>
        [DataMember(Name = "Mobile")]
        public bool? Mobile { get; set; }

        [DataMember(Name = "LicenseType")]
        public int? LicenseType { get; set; }

        [DataMember(Name = "MaxCash")]
        public int? MaxCash { get; set; }

        [DataMember(Name = "RetailEnabled")]
        public bool? RetailEnabled { get; set; }

        [DataMember(Name = "RestaurantEnabled")]
        public bool? RestaurantEnabled { get; set; }

        [DataMember(Name = "MaxWaiterDevices")]
        public int? MaxWaiterDevices { get; set; }

        [DataMember(Name = "MaxKitchenDevices")]
        public int? MaxKitchenDevices { get; set; }

        [DataMember(Name = "MaxTableDevices")]
        public int? MaxTableDevices { get; set; }

        [DataMember(Name = "MaxTotemDevices")]
        public int? MaxTotemDevices { get; set; }
    }

    /// <summary>
    /// Request body for Registra, with one member for each Dashbord field that Registra reads.
    /// </summary>
    [DataContract]
    [global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class NuovaLicenzaHttps
    {
        [DataMember(Name = "ActivationKey")]
        public string ActivationKey { get; set; }

        [DataMember(Name = "PcName")]
        public string PcName { get; set; }

        [DataMember(Name = "Registration")]
        public long Registration { get; set; }

        [DataMember(Name = "RegistrationTxt")]
        public string RegistrationTxt { get; set; }

        [DataMember(Name = "Demo")]
        public bool Demo { get; set; }

        [DataMember(Name = "IsUnlimited")]
        public bool IsUnlimited { get; set; }

        [DataMember(Name = "Expiration")]
        public long? Expiration { get; set; }

        [DataMember(Name = "ExpirationTxt")]
        public string ExpirationTxt { get; set; }

        [DataMember(Name = "LastPing")]
        public long LastPing { get; set; }

        [DataMember(Name = "License")]
        public string License { get; set; }

        [DataMember(Name = "ClearLicense")]
        public string ClearLicense { get; set; }

        [DataMember(Name = "Description")]
        public string Description { get; set; }

        [DataMember(Name = "Mobile")]
        public bool? Mobile { get; set; }

        [DataMember(Name = "LicenseType")]
        public int? LicenseType { get; set; }

        [DataMember(Name = "MaxCash")]
        public int? MaxCash { get; set; }

        [DataMember(Name = "RetailEnabled")]
        public bool? RetailEnabled { get; set; }

        [DataMember(Name = "RestaurantEnabled")]
        public bool? RestaurantEnabled { get; set; }

        [DataMember(Name = "MaxWaiterDevices")]
        public int? MaxWaiterDevices { get; set; }

        [DataMember(Name = "MaxKitchenDevices")]
        public int? MaxKitchenDevices { get; set; }

        [DataMember(Name = "MaxTableDevices")]
        public int? MaxTableDevices { get; set; }

        [DataMember(Name = "MaxTotemDevices")]
        public int? MaxTotemDevices { get; set; }
    }

    /// <summary>
    /// Request body for Allinea, a subset of the NuovaLicenzaHttps members.
    /// </summary>
    [DataContract]
    [global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class AllineaLicenzaHttps
    {
        [DataMember(Name = "ActivationKey")]
        public string ActivationKey { get; set; }

        [DataMember(Name = "PcName")]
        public string PcName { get; set; }

        [DataMember(Name = "ClearLicense")]
        public string ClearLicense { get; set; }

        [DataMember(Name = "License")]
        public string License { get; set; }

        [DataMember(Name = "LastPing")]
        public long LastPing { get; set; }
    }

    /// <summary>
    /// Request body for Ping.
    /// </summary>
    [DataContract]
    [global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class PingLicenzaHttps
    {
        [DataMember(Name = "ActivationKey")]
        public string ActivationKey { get; set; }

        [DataMember(Name = "PcName")]
        public string PcName { get; set; }

        [DataMember(Name = "LastPing")]
        public long LastPing { get; set; }
    }

    /// <summary>
    /// Reply for Registra, Allinea and Ping. Fatto is deserialized but none of those methods reads
    /// it.
    /// </summary>
    [DataContract]
    [global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class EsitoLicenzaHttps
    {
        [DataMember(Name = "Fatto")]
        public bool Fatto { get; set; }
    }
}
