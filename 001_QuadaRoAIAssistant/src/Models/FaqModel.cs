using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TsShareNet;
using System.Net;
using System.Collections.Specialized;
using QuadaRo.AIAssistant.Utils;
using System;
using IOPath = System.IO.Path;

namespace QuadaRo.AIAssistant.Models
{
    /// <summary>
    /// Loads the FAQ list from a locally cached JSON file. The file is refreshed from the
    /// configured URL only when the server copy is newer.
    /// </summary>
    internal class FaqModel
    {
        public Version? TSVersion { get; set; }
        private readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// The native call fills the caller's buffer with UTF-16 characters. dwSize passes the
        /// buffer length, which limits how much it may write.
        /// </summary>
        [DllImport("orshr20.dll", CharSet = CharSet.Unicode)]
        public static extern void TSGetFullProductVersion([Out] char[] lpszProductVersion, int dwSize);
        /// <summary>
        /// Returns true only when a newer file was written. A failed request, a missing
        /// Last-Modified header, an up-to-date copy or any exception all return false. The caller
        /// then reads whatever file is on disk.
        /// </summary>
        private async Task<bool> DownloadFileIfNewerAsync(string serverUrl, string localFilePath)
        {
            try
            {
                // 1. Perform a HEAD request to get headers only.
                var headRequest = new HttpRequestMessage(HttpMethod.Head, serverUrl);
                // HEAD fetches only headers, so the body is downloaded only when the timestamp
                // shows it is needed.
                HttpResponseMessage headResponse = await _httpClient.SendAsync(headRequest);

                if (!headResponse.IsSuccessStatusCode)
                {
                    FileOperations.Log(LogLevel.Error, $"Failed to fetch server metadata. Status: {headResponse.StatusCode}");
                    return false;
                }

                // 2. Check if the server provided a "Last-Modified" header.
                if (headResponse.Content.Headers.LastModified == null)
                {
                    FileOperations.Log(LogLevel.Info, "Server did not provide a Last-Modified header.");
                    return false;
                }

                // 3. Convert the server's timestamp to UTC.
                DateTime serverLastModified = headResponse.Content.Headers.LastModified.Value.UtcDateTime;

                // 4. Determine the local file's last modified time (or default if it doesn't exist).
                DateTime localLastModified = File.Exists(localFilePath)
                    ? File.GetLastWriteTimeUtc(localFilePath)
                    : DateTime.MinValue;

                // 5. Compare the timestamps.
                if (serverLastModified <= localLastModified)
                {
                    // Equal times count as current. A download stamps the file with the server's
                    // time, so an unchanged server file is not fetched again. A missing local file
                    // compares as DateTime.MinValue and is always fetched.
                    FileOperations.Log(LogLevel.Info, "Local file is up-to-date.");
                    return false;
                }

                // 6. The remote file is newer - perform the GET request to download it.
                HttpResponseMessage getResponse = await _httpClient.GetAsync(serverUrl, HttpCompletionOption.ResponseHeadersRead);

                if (!getResponse.IsSuccessStatusCode)
                {
                    FileOperations.Log(LogLevel.Error, $"Failed to download the file. Status: {getResponse.StatusCode}");
                    return false;
                }

                // 7. Write the file to disk, overwriting any existing file.
                using (Stream stream = await getResponse.Content.ReadAsStreamAsync())
                {
                    // Ensure the destination file is writable before deleting/creating.
                    if (File.Exists(localFilePath))
                    {
                        // The cached file is marked read-only after every download, and
                        // File.Delete fails on read-only files. The flag is therefore cleared
                        // first.
                        var existingAttributes = File.GetAttributes(localFilePath);
                        if ((existingAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            // Remove the read-only flag.
                            File.SetAttributes(localFilePath, existingAttributes & ~FileAttributes.ReadOnly);
                        }
                        File.Delete(localFilePath);
                    }

                    using (FileStream fileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // ResponseHeadersRead on the GET lets the body stream to disk instead of
                        // being buffered in memory first.
                        await stream.CopyToAsync(fileStream);
                    }
                }

                // 8. Update the local file's timestamp to match the server and mark it read-only.
                File.SetLastWriteTimeUtc(localFilePath, serverLastModified);
                
                // Check the current attributes and add the ReadOnly flag if not already set.
                var currentAttributes = File.GetAttributes(localFilePath);
                // The copied server timestamp is what the next comparison reads. The read-only
                // flag set here is the one the delete branch above clears.
                File.SetAttributes(localFilePath, currentAttributes | FileAttributes.ReadOnly);

                FileOperations.Log(LogLevel.Info, $"Download complete. File: {localFilePath}");
                return true;
            }
            catch (Exception ex)
            {
                FileOperations.Log(LogLevel.Error, $"Error downloading file: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Downloads the FAQ file from the URL specified in the App.config file. The file will be 
        /// retrieved from the quickstart/V3 folder. If the file is not newer than the locally cached
        /// version, they return the cached version, otherwise the updated file will be returned from the
        /// URL download. The URL download will also cache the file locally.
        /// 
        /// The localized file name is appdata config file from the platform. 
        /// e.g. Ws.en-US.json, Ws.ja-Jp.json
        /// </summary>

        public async Task<List<FAQHolder>> DownloadFAQAsync()
        {
            // Set first so that failures below are logged to the shared folder.
            FileOperations.LogsFolder = QuadaRoEnvironment.GetFolderPath(SpecialFolder.CommonApplicationDataAws);
            // Every failure path returns this empty list. A file holding the JSON literal null
            // yields null instead.
            List<FAQHolder> faqList = [];

            try
            {
                NameValueCollection appSettings = ConfigurationManager.AppSettings;
                string? sUrl = appSettings["FaqCachePath"];

                // A missing or unknown LogLevel setting throws here and is caught below, so no FAQ
                // is loaded.
                FileOperations.LoggingLevel =
                  (LogLevel)Enum.Parse(typeof(LogLevel),
                  appSettings["LogLevel"]!,
                  ignoreCase: true);

                // The buffer size caps the version text at 29 characters. The text must parse as a
                // Version, otherwise the catch below returns the empty list.
                var charBuffer = new char[29];
                TSGetFullProductVersion(charBuffer, charBuffer.Length);
                var sProductVersion = FileOperations.StringFromCharBuffer(charBuffer);

                //Confirm a valid version number is present. Bad data will cause the exception handling below 
                //to abort the download of the FAQ.
                var tsVersion = new Version(sProductVersion);
                // Assigned before the first await, so the value is already set when the caller
                // gets the task back. It stays null if parsing fails.
                TSVersion = tsVersion;

                // This is a process-wide setting, so it also applies to requests made later
                // elsewhere.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // The cache file takes the last segment of the URL path, so a different file name
                // in the URL starts a new cache file.
                var serverFileName = IOPath.GetFileName(new Uri(sUrl!).LocalPath);
                var wsWorkspace = IOPath.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @$"QuadaRo Technologies\QuadaRo\{tsVersion.Major}.{tsVersion.Minor}\Start\Workspaces\AppData\quickstart\V3"
                );
                
                if (!Directory.Exists(wsWorkspace))
                {
                    Directory.CreateDirectory(wsWorkspace);
                }

                var localFilePath = IOPath.Combine(wsWorkspace, serverFileName);
                // The result is not needed. The code below reads whatever file exists, so a failed
                // download still serves the previously cached copy.
                await DownloadFileIfNewerAsync(sUrl!, localFilePath);

                if (!File.Exists(localFilePath))
                {
                    FileOperations.Log(LogLevel.Error,
                      $"WS Workspace config missing: {localFilePath}");

                    return faqList;
                }

                var responseString = File.ReadAllText(localFilePath);
                // The file must hold a JSON array of FAQHolder objects. Malformed JSON throws and
                // is caught below.
                faqList = JsonConvert.DeserializeObject<List<FAQHolder>>(responseString)!;

                return faqList;
            }
            catch (Exception ex)
            {
                FileOperations.Log(LogLevel.Error,
                  $"Error in DownloadFAQAsync: {ex.Message}");
            }

            return faqList;
        }
    }
}
