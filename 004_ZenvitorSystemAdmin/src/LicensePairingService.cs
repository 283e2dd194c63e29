/*
 * Pairs this installation with the licence portal: Start opens a request and returns its manual
 * code and verification address, Status polls it, Download fetches one approved licence and
 * Complete confirms the licences kept. The portal address comes from the LicenseServer setting of
 * Zenvitor.SystemAdmin.json; any answer other than success is refused with its HTTP status.
 * SaveVerifiedLicense stores a downloaded licence only after it parses and matches the tax ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using Zenvitor.SystemAdmin;

namespace Zenvitor.Licensing
{
    /// <summary>A downloaded or chosen licence file with its parsed content.</summary>
    internal sealed class LicenseFile
    {
        internal string Path;
        internal BootstrapLicense License;
    }

    internal sealed class LicensePairingRequest
    {
        /// <summary>
        /// The DeviceSecret returned by Start is sent as the X-Device-Secret header on every later
        /// call for the request.
        /// </summary>
        internal string RequestId, ManualCode, VerificationUrl, DeviceSecret;
        internal DateTime ExpiresUtc;
        /// <summary>
        /// Never below 2 seconds, whatever the server sends.
        /// </summary>
        internal int IntervalSeconds;
    }

    internal sealed class LicensePairingStatus
    {
        internal string Status;
        /// <summary>
        /// An empty list, not null, when the answer has no licenseIds list.
        /// </summary>
        internal List<string> LicenseIds;
    }

    internal static class LicensePairingService
    {
        /// <summary>Keeps letters and digits only, upper-cased; null gives "".</summary>
        internal static string NormalizeTaxId(string taxId)
        {
            // Example: pt 123-456 becomes PT123456.
            return new string((taxId ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        internal static LicensePairingRequest Start(Company company, string taxId, string currentLicenseId)
        {
            // A null company sends a null name, and the tax ID is normalized before it is sent.
            var answer = Call(HttpMethod.Post, "pairing", null, new Dictionary<string, object> {
                { "taxId", NormalizeTaxId(taxId) }, { "company", company == null ? null : company.Name },
                { "licenseId", currentLicenseId }, { "machine", Environment.MachineName } });
            // Text throws unless each of the five text fields is present and not null. With
            // RoundtripKind, an expiry that carries Z or an offset is kept exact, while
            // ToUniversalTime treats one without a zone as local time.
            var request = new LicensePairingRequest {
                RequestId = Text(answer, "requestId"), ManualCode = Text(answer, "manualCode"),
                VerificationUrl = Text(answer, "verificationUrl"), DeviceSecret = Text(answer, "deviceSecret"),
                ExpiresUtc = DateTime.Parse(Text(answer, "expiresUtc"), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime(),
                IntervalSeconds = Math.Max(2, Convert.ToInt32(answer["intervalSeconds"])) };
            return request;
        }

        internal static LicensePairingStatus Status(LicensePairingRequest request)
        {
            var answer = Call(HttpMethod.Get, "pairing/" + Uri.EscapeDataString(request.RequestId), request.DeviceSecret, null);
            object ids;
            // The status text is passed on as the server sends it, and each id is converted to a
            // string.
            return new LicensePairingStatus { Status = Text(answer, "status"),
                LicenseIds = answer.TryGetValue("licenseIds", out ids) && ids is System.Collections.IEnumerable list
                    ? list.Cast<object>().Select(Convert.ToString).ToList() : new List<string>() };
        }

        internal static string Download(LicensePairingRequest request, string licenseId)
        {
            // Returns the content field of the answer, the licence text that SaveVerifiedLicense
            // then writes and checks.
            return Text(Call(HttpMethod.Get, "pairing/" + Uri.EscapeDataString(request.RequestId) + "/licenses/" + Uri.EscapeDataString(licenseId), request.DeviceSecret, null), "content");
        }

        internal static void Complete(LicensePairingRequest request, IList<string> licenseIds)
        {
            // The answer is read only for errors; a status other than success still throws from
            // Call.
            Call(HttpMethod.Post, "pairing/" + Uri.EscapeDataString(request.RequestId) + "/complete", request.DeviceSecret,
                new Dictionary<string, object> { { "licenseIds", licenseIds } });
        }

        /// <summary>
        /// Writes the licence under the local Licencas folder with a new name, parses it and checks
        /// the tax ID; a licence that fails is deleted again. Returns the saved path.
        /// </summary>
        internal static string SaveVerifiedLicense(string content, string expectedTaxId, string licenseId)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor", "Administrador", "Licencas");
            Directory.CreateDirectory(folder);
            // Only the letters and digits of the id reach the file name; an empty result,
            // including from a null id, becomes licenca.
            string safeId = new string((licenseId ?? "").Where(char.IsLetterOrDigit).ToArray());
            // A new GUID in each name means an earlier licence file is never overwritten.
            string path = Path.Combine(folder, (safeId.Length == 0 ? "licenca" : safeId) + "-" + Guid.NewGuid().ToString("N") + ".lic");
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(path, content, new UTF8Encoding(false));
            // Any failure, whether in parsing or in the tax ID check, deletes the written file
            // before the exception is rethrown.
            try
            {
                BootstrapLicense license = CompanyBootstrap.License(path);
                // A blank expected tax ID skips the check; otherwise both sides are normalized, so
                // PT 123-456 and pt123456 match.
                if (!string.IsNullOrWhiteSpace(expectedTaxId) && NormalizeTaxId(expectedTaxId) != NormalizeTaxId(license.TaxId))
                    throw new InvalidOperationException("A licença pertence a outra empresa (NIF " + license.TaxId + ").");
                return path;
            }
            catch { File.Delete(path); throw; }
        }

        private static Dictionary<string, object> Call(HttpMethod method, string relative, string secret, object body)
        {
            // The setting is read on each call, so a changed LicenseServer applies to the next
            // request.
            string server = AppConfiguration.Read().LicenseServer;
            if (string.IsNullOrWhiteSpace(server)) throw new InvalidOperationException("Servidor de licenças não configurado (LicenseServer).");
            // Each call gets a new client with a 30-second timeout.
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            using (var message = new HttpRequestMessage(method, new Uri(new Uri(server.TrimEnd('/') + "/"), relative)))
            {
                if (secret != null) message.Headers.Add("X-Device-Secret", secret);
                if (body != null) message.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                // The call blocks the calling thread until the answer arrives, and only
                // HttpRequestException is turned into the connection message.
                try { response = client.SendAsync(message).GetAwaiter().GetResult(); }
                catch (HttpRequestException e) { throw new InvalidOperationException("Sem ligação ao servidor de licenças: " + e.Message, e); }
                using (response)
                {
                    // The body is read before the status is checked, but the refusal message shows
                    // only the numeric status.
                    string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException("O servidor de licenças recusou o pedido (" + (int)response.StatusCode + ").");
                    // A null result from deserialization becomes an empty dictionary, so Text then
                    // reports the missing key.
                    return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
                }
            }
        }

        private static string Text(Dictionary<string, object> answer, string key)
        {
            object value;
            // A key that is absent or null raises an InvalidOperationException that names the key.
            if (!answer.TryGetValue(key, out value) || value == null) throw new InvalidOperationException("Resposta do servidor de licenças sem " + key + ".");
            return Convert.ToString(value);
        }
    }
}
