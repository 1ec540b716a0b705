using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using xScan.Properties;

namespace xScan
{
    /// <summary>
    /// Keeps the unfinished and failed uploads in the settings when the program closes, so that
    /// the next start can upload them again.
    /// </summary>
    static class FilesToUpload
    {
        /// <summary>
        /// Stores the entries of CloudServiceManager.uploadElements that did not reach 100 or
        /// failed, under their keys.
        /// </summary>
        public static void writeNotUploadedFiles()
        {
            Dictionary<string, CloudServiceManager.UploadElement> notUploaded;
            lock (CloudServiceManager.uploadElementsLock)
            {
                notUploaded = CloudServiceManager.uploadElements
                    .Where(item => item.Value.progress < 100 || item.Value.hasErrors)
                    .ToDictionary(item => item.Key, item => item.Value);
            }
            Settings.Default.NotUploadedFiles = JsonConvert.SerializeObject(notUploaded);
            Settings.Default.Save();
        }

        /// <summary>
        /// Returns the stored entries and clears them, so each is taken up only once.
        /// </summary>
        public static Dictionary<string, CloudServiceManager.UploadElement> readNotUploadedFiles()
        {
            var notUploaded = JsonConvert.DeserializeObject<Dictionary<string, CloudServiceManager.UploadElement>>(Settings.Default.NotUploadedFiles ?? "");
            Settings.Default.NotUploadedFiles = string.Empty;
            Settings.Default.Save();
            return notUploaded ?? new Dictionary<string, CloudServiceManager.UploadElement>();
        }
    }
}
