/*
 * Talks to a JSON web API for the scan client: it gets login and room tokens, reads folders,
 * rooms, contacts, customer data and the latest client version, uploads PDF files, and sends files
 * as mail or fax. Each request method builds its own HttpClient, adds the Accept, developer-id,
 * app-id and token headers, parses the body into a small private response class, and counts only a
 * state of SUCCESS as success. Uploads report into the shared uploadElements dictionary and the
 * amountCurrentlyUploading counter, both guarded by uploadElementsLock. Upload indexes that
 * dictionary directly, so an entry under the upload's key must exist before Upload is called.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Security;
using System.IO;
using System.Text;
using System.Net;
using System.Windows.Threading;

namespace xScan {
    class CloudServiceManager {
        /// <summary>
        /// ASCII bytes of a fixed resource string. The same bytes go to PasswordStorage for both
        /// stored tokens and to Encryption for the developer id, so all three uses must agree on
        /// this one key.
        /// </summary>
        private static byte[] cryptKey = System.Text.Encoding.ASCII.GetBytes("CRYPT_KEY_PLACEHOLDER");
        /// <summary>
        /// Fixed user name passed to PasswordStorage.Store for both tokens; only the target tells
        /// the two credentials apart.
        /// </summary>
        private static string credentialUserName = "User";
        /// <summary>
        /// The target name is taken from the main window title resource, so it changes if that
        /// resource text changes.
        /// </summary>
        private static string credentialTarget = xScan.Properties.Resources.MainWindowTitle;
        /// <summary>
        /// Derived from the main target by appending ".External"; a title "X" gives the target
        /// "X.External".
        /// </summary>
        private static string externalCredentialTarget = credentialTarget + ".External";
        /// <summary>
        /// Cache for ApiToken; null means it has not been loaded from storage yet, and the getter
        /// then tries again.
        /// </summary>
        private static SecureString _apiToken = null;
        private static SecureString _externalApiToken = null;
        /// <summary>
        /// Decrypted once from resources by the DeveloperId getter and reused for every request
        /// header.
        /// </summary>
        private static string _developerId = null;

        /// <summary>
        /// Keyed by folder id, a dot, and the file name with any " (0).pdf" to " (9).pdf" suffix
        /// turned back into ".pdf". For example, folder "f1" and file "Scan (2).pdf" map to
        /// "f1.Scan.pdf", so the renamed retries of one upload keep updating the same entry.
        /// </summary>
        public static Dictionary<string, UploadElement> uploadElements = new Dictionary<string, UploadElement>();
        /// <summary>
        /// One lock covers both the dictionary entries and amountCurrentlyUploading, so a progress
        /// update and its counter change are seen together.
        /// </summary>
        public static object uploadElementsLock = new object();
        /// <summary>
        /// Raised once at the start of each Upload call and lowered once on every path that ends
        /// that attempt, including just before a retry, which raises it again.
        /// </summary>
        public static int amountCurrentlyUploading = 0;

        /// <summary>
        /// Shared envelope: it parses token replies, and Upload and SendMessage also reuse it to
        /// read just state and error from their replies.
        /// </summary>
        class CreateTokenResponse {
            public string token { get; set; }
            public string state { get; set; }
            public Error error { get; set; }
        }

        /// <summary>
        /// Upload branches on code (E_FILE_EXISTS) and on status (text-recognition errors),
        /// GetFolderInfo checks code for access denied, and SendMessage shows message to the user.
        /// </summary>
        class Error {
            public string message { get; set; }
            public string code { get; set; }
            public string status { get; set; }
        }

        /// <summary>
        /// Parsed by both GetCustomerDetails and GetPrimaryContactDetails; only the first one reads
        /// Email.
        /// </summary>
        class CustomerResponse {
            public Customer Customer {
                get; set;
            }
            public Mail Email {
                get; set;
            }
            public string state {
                get; set;
            }
        }

        /// <summary>
        /// Version is returned as a plain string; no comparison happens here.
        /// </summary>
        class ScanClientVersionResponse {
            public string Version { get; set; }
            public string state { get; set; }
        }

        class FileResponse {
            public byte[] FileContent { get; set; }
            public string State { get; set; }
            public Error Error { get; set; }
        }

        /// Create a new token to login on the desk
        /// <param name="username">Username of the desk
        /// <param name="password">Password of the desk
        /// <returns>Token string, empty if username or passwordwas wrong or an error occured
        public static async Task<string> CreateToken(string username, string password) {
            try
            {
                // A fresh client per call keeps the default headers added below from carrying over
                // between requests.
                using (var client = new HttpClient())
                {
                    // This is a process-wide setting that allows TLS 1.0, 1.1 and 1.2 for every
                    // later connection, not only this client; every method here sets it the same
                    // way before its request.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    // TrimEnd makes a base URL with or without a trailing slash give a single
                    // slash: "base/" and "base" both become "base/auth/GetToken".
                    var url = string.Format("{0}/auth/GetToken", Properties.Settings.Default.ApiUrl.TrimEnd('/'));
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("X-QUABERIX-DEVID", DeveloperId);

                    // The anonymous object's property names become the JSON keys as written: data
                    // carries the credentials, and application carries the fixed app id, device id
                    // and timeoutMinutes value.
                    var createTokenRequest = new {
                        data = new {
                            username,
                            password
                        },
                        application = new {
                            appId = "SCAN-CLIENT",
                            deviceId = "windows-desktop",
                            timeoutMinutes = 999
                        }
                    };
                    var json = JsonConvert.SerializeObject(createTokenRequest);
                    var request = new StringContent(json, Encoding.UTF8, "application/json");

                    // The HTTP status is not checked; the body is parsed whatever it holds. A body
                    // that is not this JSON, or has no state, throws and ends in the catch below.
                    HttpResponseMessage response = await client.PostAsync(url, request);
                    string data = await response.Content.ReadAsStringAsync();
                    CreateTokenResponse result = JsonConvert.DeserializeObject<CreateTokenResponse>(data);

                    // The comparison ignores case, so "success" also counts; any other state falls
                    // through to the empty-string result.
                    if (result.state.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
                    {
                        return result.token;
                    }
                }
            }
            catch (Exception ex)
            {
                // The user sees the exception text, and the caller still receives an empty string,
                // the same result as a refused login.
                System.Windows.MessageBox.Show(ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Exchanges the stored ApiToken for a token tied to one room, sent as accountId. It
        /// returns the new token, or an empty string on any failure.
        /// </summary>
        public static async Task<string> GetTeamRoomToken(string roomId)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    var url = string.Format("{0}/auth/GetExternalToken", Properties.Settings.Default.ApiUrl.TrimEnd('/'));
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("X-QUABERIX-DEVID", DeveloperId);
                    client.DefaultRequestHeaders.Add("X-QUABERIX-APPID", "SCAN-CLIENT");
                    // The getter loads ApiToken from PasswordStorage on first use, and the helper
                    // turns it into a plain string for the header.
                    client.DefaultRequestHeaders.Add("X-QUABERIX-TOKEN", SecureStringHelper.CreateString(ApiToken));

                    var createTokenRequest = new {
                        data = new
                        {
                            accountId = roomId
                        },
                        application = new {
                            appId = "SCAN-CLIENT",
                            deviceId = "windows-desktop",
                            timeoutMinutes = 999
                        }
                    };
                    var json = JsonConvert.SerializeObject(createTokenRequest);
                    var request = new StringContent(json, Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await client.PostAsync(url, request);
                    string data = await response.Content.ReadAsStringAsync();
                    CreateTokenResponse result = JsonConvert.DeserializeObject<CreateTokenResponse>(data);

                    // Same rule as CreateToken: only a state of SUCCESS, ignoring case, returns
                    // the token.
                    if (result.state.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
                    {
                        return result.token;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
            return string.Empty;
        }

        class GetFolderListResponse
        {
            public List<FolderInfo> folderList { get; set; }
            public string state { get; set; }
            public Error error { get; set; }
        }

        /// Get the list of the user cabinets
        /// <param name="token">Token to identify the user
        /// <returns>The cabinets the users has access to
        public static async Task<List<FolderInfo>> GetFolderList(string token)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    // showArchiveFolders=true asks the server to include archive folders in the
                    // list.
                    var url = string.Format("{0}/cloud/GetFolderList?showArchiveFolders=true", Properties.Settings.Default.ApiUrl.TrimEnd('/'));
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("X-QUABERIX-DEVID", DeveloperId);
                    client.DefaultRequestHeaders.Add("X-QUABERIX-APPID", "SCAN-CLIENT");
                    client.DefaultRequestHeaders.Add("X-QUABERIX-TOKEN", token);
                    HttpResponseMessage response = await client.GetAsync(url);
                    string data = await response.Content.ReadAsStringAsync();
                    GetFolderListResponse result = JsonConvert.DeserializeObject<GetFolderListResponse>(data);

                    // On success the list is returned; on any other state or any exception the
                    // result is null rather than an empty list, so callers must check for null.
                    if (result.state.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
                    {
                        token = "";
                        return result.folderList;
                    }
                }
            }
            catch (Exception) {
                // do nothing
            }
            token = "";
            return null;
        }

        class GetFolderInfoResponse
        {
            public FolderInfo folder { get; set; }
            public string state { get; set; }
            public Error error { get; set; }
        }

        /// Get info about a cabinet
        /// <param name="token">Token to identify the user
        /// <param name="folderId">Identifier of the cabinet
        /// <returns>Information about the given cabinet
        public static async Task<FolderInfo> GetFolderInfo(string token, string folderId) {
            try {
                using (var client = new HttpClient()) {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    // folderId is placed into the query string exactly as given.
                    var url = string.Format("{0}/cloud/GetFolderInfo?id=" + folderId, Properties.Settings.Default.ApiUrl.TrimEnd('/'));
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("X-QUABERIX-DEVID", DeveloperId);
                    client.DefaultRequestHeaders.Add("X-QUABERIX-APPID", "SCAN-CLIENT");
                    client.DefaultRequestHeaders.Add("X-QUABERIX-TOKEN", token);
                    HttpResponseMessage response = await client.GetAsync(url);
                    string data = await response.Content.ReadAsStringAsync();
                    GetFolderInfoResponse result = JsonConvert.DeserializeObject<GetFolderInfoResponse>(data);

                    // A successful reply returns the folder; the access-denied case below is the
                    // only other reply that yields a value.
                    if (result.state.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase)) {
                        token = "";
                        return result.folder;
                    }
                    // The state here must equal "ERROR" exactly, unlike the case-blind SUCCESS
                    // check. A denied folder comes back as a FolderInfo with only isReadOnly set,
                    // so callers can tell "no write access" apart from a failed request, which
                    // gives null.
                    if(result.state.Equals("ERROR") && result.error != null && result.error.code.Equals("E_CLOUD_FOLDER_ACCESS_DENIED"))
                    {
                        return new FolderInfo(){ isReadOnly = true };
                    }
                }
            }
            catch (Exception) {
                // do nothing
            }
            token = "";
            return null;
        }

        class GetContactListResponse
        {
            public List<Contact> ContactList { get; set; }
            public string state { get; set; }
            public Error error { get; set; }
        }

        /// <summary>
        /// Uses the token passed in rather than the stored ApiToken. It returns null if the request
        /// or parsing throws.
        /// </summary>
        public static async Task<List<Contact>> GetContactList(string token)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    var url = string.Format("{0}/Contact2", Properties.Settings.Default.ApiUrl.TrimEnd('/'));
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("X-QUABERIX-DEVID", DeveloperId);
                    client.DefaultRequestHeaders.Add("X-QUABERIX-APPID", "SCAN-CLIENT");
                    client.DefaultRequestHeaders.Add("X-QUABERIX-TOKEN", token);

                    HttpResponseMessage response = await client.GetAsync(url);
                    string data = await response.Content.ReadAsStringAsync();
                    GetContactListResponse result = JsonConvert.DeserializeObject<GetContactListResponse>(data);

                    // The state is not consulted here; the result is whatever ContactList the body
                    // carries, and null if that key is absent.
                    return result.ContactList;
                }
            }
            catch (Exception)
            {
                // do nothing
            }
            token = "";
            return null;
        }

        class GetRoomListResponse
        {
            public List<RoomInfo> accountList { get; set; }
            public string state { get; set; }
            public Error error { get; set; }
        }

        /// <summary>
        /// Lists the rooms, which are requested as accounts of the customer, using the stored
        /// ApiToken. It returns null on any failure.
        /// </summary>
        public static async Task<List<RoomInfo>> GetRoomList()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    var url = string.Format("{0}/customer/GetAccountList", Properties.Settings.Default.ApiUrl.TrimEnd('/'));
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("X-QUABERIX-DEVID", DeveloperId);
                    client.DefaultRequestHeaders.Add("X-QUABERIX-APPID", "SCAN-CLIENT");
                    client.DefaultRequestHeaders.Add("X-QUABERIX-TOKEN", SecureStringHelper.CreateString(ApiToken));

                    HttpResponseMessage response = await client.GetAsync(url);
                    string data = await response.Content.ReadAsStringAsync();
                    GetRoomListResponse result = JsonConvert.DeserializeObject<GetRoomListResponse>(data);

                    if (result.state.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
                    {
                        return result.accountList;
                    }
                }
            }
            catch (Exception)
            {
                // do nothing
            }
            return null;
        }


        /// <summary>
        /// Progress runs from 10 to 90 while bytes are sent, is 100 when the server accepted the
        /// file, and is 0 with hasErrors set after a failure. fileName holds the name shown for the
        /// upload and is changed to the "(n)" name on a rename retry.
        /// </summary>
        public class UploadElement {
            public string fileName { get; set; }
            public string localFileLocation { get; set; }
            public string folderId { get; set; }
            public string roomId { get; set; }
            public int progress { get; set; }
            public bool hasErrors { get; set; }
        }

        /// Upload a file to a cabinet
        /// <param name="folderInfo">The target cabinet
        /// <param name="fileName">Name of the file on the cabinet
        /// <param name="pdf">Location of the file
        /// <param name="token">Token to identify the user
        /// <param name="window">A window to get the amount of files created with the name chose in this scanning session
        /// <param name="numberOfUploadTry">Number of tries to upload this file
        /// <returns>True, if the transfer started and no error occured
        public static async Task<bool> Upload(FolderInfo folderInfo, string fileName, string pdf, string token, Window window, int numberOfUploadTry = 0, bool preventPdfEnhancement = false)
        {
            // The increment comes before the try, so each path below, including the catch, undoes
            // it exactly once.
            lock(uploadElementsLock){
                amountCurrentlyUploading++;
            }
            try {
                using (ExtendedWebClient webClient = new ExtendedWebClient()) {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // preventPdfEnhancement true always turns enhancement off. Otherwise the
                    // persisted "IsPerformOcrScanSelected" value is used, falling back to the
                    // application setting when Persistance.Instance is null or holds no value.
                    bool enhancePdf = !preventPdfEnhancement && (bool)(Persistance.Instance?.Get("IsPerformOcrScanSelected") ?? Properties.Settings.Default.IsPerformOcrScanSelected);
                    // The name is escaped for the query string; "Scan 1.pdf" is sent as
                    // "Scan%201.pdf".
                    string escapedFileName = Uri.EscapeDataString(fileName);
                    // With DoNotOverwrite, a name clash is expected to come back as the
                    // E_FILE_EXISTS error handled in the completion handler. bool.ToString writes
                    // "True" or "False".
                    var url = string.Format("{0}/cloud/Upload?folderId={1}&fileName={2}&option=DoNotOverwrite&enhancePdf={3}", 
                        Properties.Settings.Default.ApiUrl.TrimEnd('/'), folderInfo.id, escapedFileName, enhancePdf.ToString());

                    webClient.Headers.Add("Accept", "application/json");
                    webClient.Headers.Add("X-QUABERIX-DEVID", DeveloperId);
                    webClient.Headers.Add("X-QUABERIX-APPID", "SCAN-CLIENT");
                    webClient.Headers.Add("X-QUABERIX-TOKEN", token);

                    // Maps transfer percent into the 10 to 90 band with integer arithmetic: 0
                    // gives 10, 37 gives 37*80/100+10 = 39, and 100 gives 90. The band leaves 100
                    // for confirmed success. A missing entry or any other exception here is
                    // swallowed.
                    webClient.UploadProgressChanged += (object sender, UploadProgressChangedEventArgs e) => {
                        try {
                            Dispatcher.CurrentDispatcher.Invoke(() => {
                                string key = folderInfo.id + "." + fileName;
                                // Strips only the suffixes " (0).pdf" through " (9).pdf", so the
                                // renamed try "Scan (3).pdf" in folder f1 maps back to
                                // "f1.Scan.pdf".
                                for (int i = 0; i < 10; i++)
                                    key = key.Replace(" (" + i + ").pdf", ".pdf");
                                lock (uploadElementsLock)
                                {
                                    // Once the completion handler has set 100, a late progress
                                    // event cannot pull the bar back.
                                    if (uploadElements[key].progress < 100)
                                    {
                                        uploadElements[key].progress = e.ProgressPercentage * 80 / 100 + 10;
                                    }
                                }
                            });
                        }
                        catch (Exception)
                        {
                            // do nothing
                        }
                    };

                    // Runs once the server has answered or the transfer has failed; e.Error is
                    // null only when a response body arrived without a transport or HTTP error.
                    webClient.UploadDataCompleted += (object sender, UploadDataCompletedEventArgs e) => {
                        if (e.Error == null)
                        {
                            string responseContent = Encoding.UTF8.GetString(e.Result);
                            CreateTokenResponse result = JsonConvert.DeserializeObject<CreateTokenResponse>(responseContent);
                            // Any state other than SUCCESS on a response without a transport
                            // error marks the entry as failed.
                            if (result.state.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
                            {
                                string uploadElementId = folderInfo.id + "." + fileName;

                                for (int i = 0; i < 10; i++)
                                    uploadElementId = uploadElementId.Replace(" (" + i + ").pdf", ".pdf");
                                lock (uploadElementsLock)
                                {
                                    // Success is the only place progress reaches 100; the counter
                                    // is lowered in the same lock.
                                    uploadElements[uploadElementId].progress = 100;
                                    amountCurrentlyUploading--;
                                }
                                // The local file is passed to TemporaryImageFileDirectory.Delete
                                // only after a confirmed success; every failure path keeps the pdf
                                // path for a retry.
                                TemporaryImageFileDirectory.Delete(pdf);
                                token = "";
                            }
                            else
                            {
                                // Only the current try's suffix is removed to rebuild the key: on
                                // try 2, "Scan (2).pdf" becomes "Scan.pdf".
                                fileName = fileName.Replace(" (" + numberOfUploadTry + ").pdf", ".pdf");
                                lock (uploadElementsLock)
                                {
                                    uploadElements[folderInfo.id + "." + fileName].progress = 0;
                                    uploadElements[folderInfo.id + "." + fileName].hasErrors = true;
                                    amountCurrentlyUploading--;
                                }
                            }
                        }
                        else {
                            // Error path: the server's error body, if any, decides between a
                            // rename retry, an archive-folder error, a text-recognition question,
                            // or a plain failure.
                            var encoding = Encoding.UTF8;
                            // An error without a response, such as a timeout or a network
                            // failure, gives an empty body and no result, and the entry is marked
                            // as failed below.
                            var response = (e.Error as WebException)?.Response as HttpWebResponse;
                            CreateTokenResponse result;
                            using (var reader = new StreamReader(response?.GetResponseStream() ?? Stream.Null, encoding))
                            {
                                string responseContent = reader.ReadToEnd();
                                result = JsonConvert.DeserializeObject<CreateTokenResponse>(responseContent);
                            }
                            // A name clash is retried under a new name up to 10 times, but never
                            // for folders with typeId 27. Trace: "Scan.pdf" exists on try 0, so
                            // the entry is renamed to "Scan (1).pdf" and try 1 runs. If that name
                            // exists too, " (1).pdf" is stripped back to "Scan.pdf" and the entry
                            // becomes "Scan (2).pdf".
                            if ((result?.error?.code == "E_FILE_EXISTS") && (numberOfUploadTry < 10) && (folderInfo.typeId != 27))
                            {
                                fileName = fileName.Replace(" (" + numberOfUploadTry + ").pdf", ".pdf");
                                lock (uploadElementsLock)
                                {
                                    // The key keeps the base name while the entry's fileName gets
                                    // the numbered name, so the same entry follows every retry.
                                    uploadElements[folderInfo.id + "." + fileName].fileName = fileName.Replace(".pdf", "") + " (" + (numberOfUploadTry + 1) + ").pdf";
                                    fileName = uploadElements[folderInfo.id + "." + fileName].fileName;
                                    // Lowered before the retry because the nested Upload call
                                    // raises the counter again on entry.
                                    amountCurrentlyUploading--;
                                }
                                // The retry is started without awaiting it; this handler ends
                                // while the new transfer runs on its own handlers.
                                Upload(folderInfo, fileName, pdf, token, window, numberOfUploadTry + 1, preventPdfEnhancement);
                            }
                            else if (folderInfo.typeId == 27)
                            {
                                lock (uploadElementsLock)
                                {
                                    uploadElements[folderInfo.id + "." + fileName].progress = 0;
                                    uploadElements[folderInfo.id + "." + fileName].hasErrors = true;
                                    amountCurrentlyUploading--;
                                }
                                MessageBox.Show("Es ist ein Fehler beim Upload in den Archivordner aufgetreten. Stellen Sie bitte sicher, dass keine Datei mit demselben Namen im gewählten Verzeichnis existiert und Sie Schreibrechte in dem Verzeichnis besitzen.");
                            }
                            else if (!string.IsNullOrWhiteSpace(result?.error?.status) && !string.Equals(result.error.status, "E_UNKNOWN"))
                            {
                                MessageBoxResult qr;
                                // Each case shows a Yes/No question: a recognition timeout, a busy
                                // service, or any other recognition error. The last two name the
                                // file.
                                switch (result.error?.status)
                                {
                                    case "E_OPERATION_CANCELLED":
                                        qr = MessageBox.Show("Die Volltexterkennung wurde aufgrund einer Zeitüberschreitung abgebrochen.\nSoll der Upload ohne eine Volltexterkennung erneut versucht werden?", "Zeitüberschreitung bei der Volltexterkennung", MessageBoxButton.YesNo);
                                        break;
                                    case "E_SERVICE_REQUEST_LIMIT_REACHED":
                                        qr = MessageBox.Show("Der Dienst ist zur Zeit ausgelastet. Versuchen Sie es später erneut, oder laden Sie die Datei ohne Volltexterkennung hoch.\nSoll '" + fileName + "' ohne Volltexterkennung hochgeladen werden?", "Dienst ausgelastet", MessageBoxButton.YesNo);
                                        break;
                                    default:
                                        qr = MessageBox.Show("Bei der Volltexterkennung ist ein Fehler aufgetreten. Versuchen Sie es später erneut, oder laden Sie die Datei ohne Volltexterkennung hoch.\nSoll '" + fileName + "' ohne Volltexterkennung hochgeladen werden?", "Fehler bei der Volltexterkennung", MessageBoxButton.YesNo);
                                        break;
                                }
                                // Only Yes or OK starts a retry; any other answer marks the entry
                                // failed and releases the counter.
                                switch (qr)
                                {
                                    case MessageBoxResult.None:
                                    case MessageBoxResult.Cancel:
                                    case MessageBoxResult.No:
                                        // Rebuilds the base key from the current try's suffix, as
                                        // in the other failure paths.
                                        fileName = fileName.Replace(" (" + numberOfUploadTry + ").pdf", ".pdf");
                                        lock (uploadElementsLock)
                                        {
                                            uploadElements[folderInfo.id + "." + fileName].progress = 0;
                                            uploadElements[folderInfo.id + "." + fileName].hasErrors = true;
                                            amountCurrentlyUploading--;
                                        }
                                        break;
                                    case MessageBoxResult.OK:
                                    case MessageBoxResult.Yes:
                                        // The retry passes true for preventPdfEnhancement, so the
                                        // second attempt skips text recognition. The postfix
                                        // increment passes the current try count unchanged. The
                                        // counter is lowered first, as the retry raises it again.
                                        lock (uploadElementsLock)
                                        {
                                            amountCurrentlyUploading--;
                                        }
                                        Upload(folderInfo, fileName, pdf, token, window, numberOfUploadTry++, true);
                                        break;
                                }
                            }
                            else
                            {
                                // This branch covers every remaining error, including a missing or
                                // unparsable body, and ends with a generic upload error message.
                                fileName = fileName.Replace(" (" + numberOfUploadTry + ").pdf", ".pdf");
                                lock (uploadElementsLock)
                                {
                                    uploadElements[folderInfo.id + "." + fileName].progress = 0;
                                    uploadElements[folderInfo.id + "." + fileName].hasErrors = true;
                                    amountCurrentlyUploading--;
                                }
                                MessageBox.Show("Es ist ein Fehler beim Upload aufgetreten. Stellen Sie bitte sicher, dass keine Datei mit demselben Namen im gewählten Verzeichnis existiert und Sie Schreibrechte in dem Verzeichnis besitzen.");
                            }
                            // Runs after every branch of the error path, whichever outcome was
                            // chosen.
                            token = "";
                        }
                    };
            
                    // The whole file is read into memory before sending; a missing or locked file
                    // throws here and is handled by the catch.
                    byte[] byteArray = File.ReadAllBytes(pdf);
                    // Starts the transfer and returns at once; the handlers above finish the
                    // bookkeeping later.
                    webClient.UploadDataAsync(new Uri(url), "POST", byteArray);
                    
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Ends a failed start: the base key is rebuilt, the entry is marked failed, and
                // the counter raised on entry is lowered.
                fileName = fileName.Replace(" (" + numberOfUploadTry + ").pdf", ".pdf");
                lock (uploadElementsLock)
                {
                    uploadElements[folderInfo.id + "." + fileName].progress = 0;
                    uploadElements[folderInfo.id + "." + fileName].hasErrors = true;
                    amountCurrentlyUploading--;
                }
                System.Windows.MessageBox.Show(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the version string from the server, or null if the HTTP status is not 2xx, the
        /// state is not SUCCESS, or anything throws.
        /// </summary>
        public static async Task<string> GetScanClientLatestVersion()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    var url = string.Format("{0}/scanclient/GetLatestVersion", Properties.Settings.Default.ApiUrl.TrimEnd('/'));
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("X-QUABERIX-DEVID", DeveloperId);
                    client.DefaultRequestHeaders.Add("X-QUABERIX-APPID", "SCAN-CLIENT");
                    client.DefaultRequestHeaders.Add("X-QUABERIX-TOKEN", SecureStringHelper.CreateString(ApiToken));
                    HttpResponseMessage response = await client.GetAsync(url);
                    // A non-2xx status returns null without parsing, unlike most calls here, which
                    // parse every body.
                    if (response.IsSuccessStatusCode)
                    {
                        string data = await response.Content.ReadAsStringAsync();
                        var result = JsonConvert.DeserializeObject<ScanClientVersionResponse>(data);

                        if (result.state.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
                        {
                            return result.Version;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // do nothing
            }
            return null;
        }

        /// Get infos about the current customer
        /// <returns>Customer infos 
        public static async Task<Customer> GetCustomerDetails() {
            try {
                using (var client = new HttpClient()) {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    var url = string.Format("{0}/customer/GetCustomerDetails", Properties.Settings.Default.ApiUrl.TrimEnd('/'));
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("X-QUABERIX-DEVID", DeveloperId);
                    client.DefaultRequestHeaders.Add("X-QUABERIX-APPID", "SCAN-CLIENT");
                    client.DefaultRequestHeaders.Add("X-QUABERIX-TOKEN", SecureStringHelper.CreateString(ApiToken));
                    HttpResponseMessage response = await client.GetAsync(url);
                    string data = await response.Content.ReadAsStringAsync();
                    CustomerResponse result = JsonConvert.DeserializeObject<CustomerResponse>(data);

                    // On success the e-mail address is stored both as UserName and as
                    // EmailAddress, and DisplayName is "FirstName LastName" ("A" and "B" give "A
                    // B"). Save persists them. SendMessage later takes the mail sender from
                    // EmailAddress, so this should run before a mail is sent.
                    if (result.state.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase)) {
                        // If Email is null, both settings become null; a null Customer instead
                        // throws and the method returns null.
                        Properties.Settings.Default.UserName = result.Email?.Address;
                        Properties.Settings.Default.EmailAddress = result.Email?.Address;
                        Properties.Settings.Default.DisplayName = result.Customer.FirstName + " " + result.Customer.LastName;
                        Properties.Settings.Default.Save();
                        return result.Customer;
                    }
                }
            }
            catch (Exception) {
                // do nothing
            }
            return null;
        }

        /// <summary>
        /// Same request shape as GetCustomerDetails, but for the primary contact; it returns the
        /// customer data without writing any settings.
        /// </summary>
        public static async Task<Customer> GetPrimaryContactDetails()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    var url = string.Format("{0}/customer/GetPrimaryContact", Properties.Settings.Default.ApiUrl.TrimEnd('/'));
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("X-QUABERIX-DEVID", DeveloperId);
                    client.DefaultRequestHeaders.Add("X-QUABERIX-APPID", "SCAN-CLIENT");
                    client.DefaultRequestHeaders.Add("X-QUABERIX-TOKEN", SecureStringHelper.CreateString(ApiToken));
                    HttpResponseMessage response = await client.GetAsync(url);
                    string data = await response.Content.ReadAsStringAsync();
                    CustomerResponse result = JsonConvert.DeserializeObject<CustomerResponse>(data);

                    if (result.state.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
                    {
                        return result.Customer;
                    }
                }
            }
            catch (Exception)
            {
                // do nothing
            }
            return null;
        }

        /// Send the current pdf file via email or fax
        /// <param name="receiver">Mail address or fax number of the receiver
        /// <param name="pdf">File to send
        /// <param name="isMail">If ture the message has to be a mail message
        /// <returns>True, if no error occoured during the sending
        public static async Task<bool> SendMessage(string receiver, string fileName, string pdf, bool isMail, string title, string message, SendMessageViewModel sendMessageViewModel) {
            try {
                using (var client = new HttpClient()) {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    string url;

                    // The endpoint and the request body both depend on isMail; each branch below
                    // builds a different JSON layout.
                    if (isMail) {
                        url = string.Format("{0}/Mailbox/CreateMessage", Properties.Settings.Default.ApiUrl.TrimEnd('/'));
                    } else {
                        url = string.Format("{0}/Mailbox/CreateFaxMessage", Properties.Settings.Default.ApiUrl.TrimEnd('/'));
                    }

                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("X-QUABERIX-DEVID", DeveloperId);
                    client.DefaultRequestHeaders.Add("X-QUABERIX-APPID", "SCAN-CLIENT");
                    client.DefaultRequestHeaders.Add("X-QUABERIX-TOKEN", SecureStringHelper.CreateString(ApiToken));

                    // The file is opened only for reading the body; a missing file throws, which
                    // shows its message and returns false.
                    using (var stream = new FileStream(pdf, FileMode.Open)) {
                        string file = StreamToBase64(stream);
                        string content;
                        if (isMail) {
                            // Mail request: the sender is the EmailAddress setting, there is one
                            // recipient, title and message fill the subject and body, and the file
                            // goes in as one base64 part. faxType, resolution and priority are
                            // passed as fixed values.
                            var createMessageRequest = new {
                                data = new {
                                    faxType = 35,
                                    resolution = 1,
                                    priority = 3,
                                    title,
                                    from = new
                                    {
                                        address = Properties.Settings.Default.EmailAddress
                                    },
                                    to = new []
                                    {
                                        new
                                        {
                                            address = receiver
                                        }
                                    },
                                    body = new
                                    {
                                        text = message
                                    },
                                    parts = new[]
                                    {
                                        new
                                        {
                                            fileName = fileName,
                                            type = 0,
                                            content = file
                                        }
                                    }
                                }
                            };
                            content = JsonConvert.SerializeObject(createMessageRequest);
                        } else {
                            // Fax request: a flat object without the data wrapper, holding the
                            // title, one receiver and the file part; the message text is not part
                            // of it.
                            var createFaxMessageRequest = new {
                                title = title,
                                receiver = new[]
                                    {
                                        receiver
                                    },
                                parts = new[]
                                    {
                                        new
                                        {
                                            fileName = fileName,
                                            type = 0,
                                            content = file
                                        }
                                    }
                            };
                            content = JsonConvert.SerializeObject(createFaxMessageRequest);
                        }
                        var httpContent = new StringContent(content, Encoding.UTF8, "application/json");
                        using (var response = await client.PostAsync(url, httpContent)) {
                            // A non-2xx status throws here, so the catch shows the exception text
                            // and the method returns false.
                            response.EnsureSuccessStatusCode();
                            string data = await response.Content.ReadAsStringAsync();
                            CreateTokenResponse result = JsonConvert.DeserializeObject<CreateTokenResponse>(data);
                            if (result.state.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase)) {
                                return true;
                            }
                            
                            // A non-empty server message is shown as is; otherwise a fixed text
                            // says that sending failed.
                            if (result.error != null && result.error.message != null && result.error.message != string.Empty) {
                                System.Windows.MessageBox.Show(result.error.message);
                            } else {
                                System.Windows.MessageBox.Show("Der Versand ist fehlgeschlagen.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                System.Windows.MessageBox.Show(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Copies the stream from its current position to the end in 16 KiB chunks, then encodes
        /// it. Base64 turns every 3 bytes into 4 characters, so a 30,000-byte file becomes 40,000
        /// characters. The stream is not closed here; the caller's using block does that.
        /// </summary>
        private static string StreamToBase64(FileStream stream) {
            string base64;
            using (var memoryStream = new MemoryStream()) {
                var buffer = new byte[16 * 1024];
                int bytesRead;

                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    memoryStream.Write(buffer, 0, bytesRead);
                }
                byte[] bytes = memoryStream.ToArray();

                base64 = Convert.ToBase64String(bytes);
            }
            return base64;
        }

        /// <summary>
        /// Parsed from the customer replies; GetCustomerDetails joins FirstName and LastName into
        /// the DisplayName setting.
        /// </summary>
        public class Customer {
            public int Id { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
        }

        public class Mail {
           public string Address { get; set; }
        }

        /// <summary>
        /// The getter loads the token from PasswordStorage on first use; a null result is not
        /// cached, so each later access tries storage again. The setter updates the cache and
        /// stores the value at once, so callers need no separate save step.
        /// </summary>
        public static SecureString ApiToken {
            get {
                if (_apiToken == null) 
                {
                    _apiToken = PasswordStorage.Load(credentialTarget, cryptKey);
                }
                return _apiToken;
            }
            set 
            {
                _apiToken = value;
                PasswordStorage.Store(credentialTarget, credentialUserName, value, cryptKey);
            }
        }

        /// <summary>
        /// Kept under its own credential target, so it never overwrites the stored ApiToken.
        /// </summary>
        public static SecureString ExternalApiToken {
            get {
                // Same lazy load as ApiToken, but against the ".External" target.
                if (_externalApiToken == null) 
                {
                    _externalApiToken = PasswordStorage.Load(externalCredentialTarget, cryptKey);
                }
                return _externalApiToken;
            }
            set 
            {
                _externalApiToken = value;
                PasswordStorage.Store(externalCredentialTarget, credentialUserName, value, cryptKey);
            }
        }

        /// <summary>
        /// Decrypts the DeveloperId resource with cryptKey on first access and caches the result.
        /// If the resource is empty, the value stays null, every access checks again, and null is
        /// what goes into the request headers.
        /// </summary>
        public static string DeveloperId {
            get {
                if (_developerId == null) {
                    string encryptedDeveloperId = Properties.Resources.DeveloperId;
                    if (encryptedDeveloperId != string.Empty) {
                        _developerId = Encryption.DecryptGeneralString(encryptedDeveloperId, cryptKey);
                    }
                }
                return _developerId;
            }
        }
    }
}
