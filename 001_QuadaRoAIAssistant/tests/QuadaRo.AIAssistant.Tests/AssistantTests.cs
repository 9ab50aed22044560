/*
 * Checks the assistant's FAQ download and cache, its log levels, window placement from the launch
 * argument and from saved settings, and the signing of service requests. FAQ tests run FaqModel
 * against an HttpListener in this class, whose answers follow fields the tests change between
 * calls. A module initializer points configuration at this assembly's config file, so settings
 * such as the shared secret come from it. The tests share one log file, one cache file and one
 * settings file, which is why tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using QuadaRo.AIAssistant.Models;
using QuadaRo.AIAssistant.Utils;
using TsShareNet;
using Xunit;

// The assistant's logging and its folders are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuadaRo.AIAssistant.Tests
{
    internal static class TestConfiguration
    {
        /// <summary>The test host is the entry assembly: the settings come from this assembly's App.config.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseThisAssemblysConfig()
        {
            // This path must be set before ConfigurationManager first loads settings. A module
            // initializer runs before any other code in this assembly, so every setting the tests
            // read comes from this file.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", typeof(TestConfiguration).Assembly.Location + ".config");
        }
    }

    /// <summary>
    /// The FAQ download (App.config here: the FAQ file on localhost:5091), from a FAQ host in the test, with
    /// the product version from the orshr20 stand-in's file.
    /// </summary>
    public class FaqModelTests : IDisposable
    {
        private const string VersionFile = "/etc/quadaro/product-version";
        private static readonly string Cached = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"QuadaRo Technologies\QuadaRo\10.0\Start\Workspaces\AppData\quickstart\V3", "Ws.en-US.json");
        private readonly HttpListener _host = new HttpListener();
        /// <summary>
        /// These fields set the status, body and Last-Modified time of the next answer. Serve reads
        /// them on each request, so a test can change them between downloads.
        /// </summary>
        private HttpStatusCode _status = HttpStatusCode.OK;
        private string _faq = "[{\"Question\":\"First\"}]";
        private DateTime _modified = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Only GET requests are counted; a request that is answered with headers alone is not.
        /// </summary>
        private int _downloads;

        public FaqModelTests()
        {
            // The version file ends in a newline, yet the first test expects it to parse as
            // 10.0.3.812. Deleting the cache makes each test start with nothing downloaded.
            Directory.CreateDirectory(Path.GetDirectoryName(VersionFile)!);
            File.WriteAllText(VersionFile, "10.0.3.812\n");
            if (File.Exists(Cached))
                File.Delete(Cached);
            _host.Prefixes.Add("http://localhost:5091/");
            _host.Start();
            // Serve is not awaited and keeps serving in the background. When Dispose closes the
            // listener, the pending GetContextAsync throws and the catch ends the loop.
            _ = Serve();
        }

        public void Dispose()
        {
            _host.Close();
        }

        private async Task Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = await _host.GetContextAsync();
                    byte[] content = Encoding.UTF8.GetBytes(_faq);
                    context.Response.StatusCode = (int)_status;
                    context.Response.Headers[HttpResponseHeader.LastModified] = _modified.ToString("R");
                    context.Response.ContentLength64 = content.Length;
                    if (context.Request.HttpMethod == "GET")
                    {
                        _downloads++;
                        context.Response.OutputStream.Write(content);
                    }
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // the host is closed
            }
        }

        private static string Log()
        {
            string log = Path.Combine(QuadaRoEnvironment.GetFolderPath(SpecialFolder.CommonApplicationDataAws), FileOperations.Constants.LogFileName);
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public async Task DownloadsTheFaqAndCachesItReadOnlyWithTheServersTime()
        {
            var model = new FaqModel();

            Assert.Equal("First", Assert.Single(await model.DownloadFAQAsync()).Question);
            Assert.Equal(new Version(10, 0, 3, 812), model.TSVersion);
            // The cache file's write time must equal _modified, which shows it is copied from the
            // Last-Modified header rather than taken from the time of download.
            Assert.Equal(_modified, File.GetLastWriteTimeUtc(Cached));
            Assert.True(File.GetAttributes(Cached).HasFlag(FileAttributes.ReadOnly));
        }

        [Fact]
        public async Task UsesTheCachedFaqUnlessTheServersIsNewer()
        {
            // Trace: the first model downloads "First" (1 GET). The body changes but Last-Modified
            // does not, so a new model keeps the cache and makes no GET. Once the server's time is
            // one hour later, it downloads "Second" (2 GETs). With a 503, the cached "Second" is
            // still returned.
            await new FaqModel().DownloadFAQAsync();
            _faq = "[{\"Question\":\"Second\"}]";

            Assert.Equal("First", Assert.Single(await new FaqModel().DownloadFAQAsync()).Question);
            Assert.Equal(1, _downloads);

            _modified = _modified.AddHours(1);
            Assert.Equal("Second", Assert.Single(await new FaqModel().DownloadFAQAsync()).Question);
            Assert.Equal(2, _downloads);

            _status = HttpStatusCode.ServiceUnavailable;
            Assert.Equal("Second", Assert.Single(await new FaqModel().DownloadFAQAsync()).Question);
        }

        [Fact]
        public async Task GivesNoFaqAndLogsAnErrorWithoutAVersionOrAFile()
        {
            File.WriteAllText(VersionFile, "not a version\n");
            Assert.Empty(await new FaqModel().DownloadFAQAsync());
            Assert.Contains("Level:[Error]==>Error in DownloadFAQAsync", Log());

            File.WriteAllText(VersionFile, "10.0.3.812\n");
            // The server answers 404, and no cache exists because the constructor deleted it and
            // the first step wrote none. The error line therefore names the cache path.
            _status = HttpStatusCode.NotFound;
            Assert.Empty(await new FaqModel().DownloadFAQAsync());
            Assert.Contains("Level:[Error]==>WS Workspace config missing: " + Cached, Log());
        }
    }

    public class FileOperationsTests
    {
        [Fact]
        public void LogsErrorsAlwaysAndOtherLevelsAsSet()
        {
            FileOperations.LogsFolder = Directory.CreateTempSubdirectory("assistantlog").FullName;
            FileOperations.LoggingLevel = LogLevel.Info;
            // Trace: at Info, "info" and "error" are written and "debug" is skipped. At None, only
            // the error line is written. At All, even Debug is written, which gives the four lines
            // expected below.
            FileOperations.Log(LogLevel.Info, "info");
            FileOperations.Log(LogLevel.Debug, "debug");
            FileOperations.Log(LogLevel.Error, "error");
            FileOperations.LoggingLevel = LogLevel.None;
            FileOperations.Log(LogLevel.Info, "none");
            FileOperations.Log(LogLevel.Error, "none error");
            FileOperations.LoggingLevel = LogLevel.All;
            FileOperations.Log(LogLevel.Debug, "all");

            var logged = File.ReadAllLines(Path.Combine(FileOperations.LogsFolder, "TSAIAssist.log")).Select(line => line[(line.IndexOf("==>") + 3)..]);
            Assert.Equal(["info", "error", "none error", "all"], logged);
        }
    }

    public class SettingsHelperTests
    {
        [Fact]
        public void PlacesTheWindowByTheArgumentUntilSettingsAreSaved()
        {
            string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"QuadaRo Technologies\QuadaRo\10.0\Program", "AIAssistant.json");
            if (File.Exists(saved))
                File.Delete(saved);

            // The window is placed 500 left of and 50 below the passed point, so 900,200 gives
            // 400,250. The argument "left,top" gives -400,150.
            AppSettings settings = SettingsHelper.Load(["900,200,AAAAAAAAAAA="]);
            Assert.Equal((400d, 250d), (settings.Left, settings.Top));
            AppSettings unplaced = SettingsHelper.Load(["left,top"]);
            Assert.Equal((-400d, 150d), (unplaced.Left, unplaced.Top));

            // (int)FontSizes.Large is 14. Once settings are saved, they win over the argument:
            // loading with 10,10 gives the saved 400,250 and font size 14.
            settings.FontSize = (int)FontSizes.Large;
            SettingsHelper.SaveSettings(settings);
            AppSettings loaded = SettingsHelper.Load(["10,10,AAAAAAAAAAA="]);
            Assert.Equal((400d, 250d, 14), (loaded.Left, loaded.Top, loaded.FontSize));
            File.Delete(saved);
        }
    }

    public class StringGeneratorTests
    {
        [Fact]
        public void SignsThePayloadAndTheSessionSoTheServiceCanCheckThem()
        {
            // The token holds the session id and the Unix time in seconds. The assertion
            // recomputes the signature with the secret "test secret" from this assembly's config.
            var (token, signature) = StringGenerator.GenerateStrings("How do I open a project?", "123123-20261211");

            Assert.StartsWith("HMAC 123123-20261211:", token);
            Assert.Equal(Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("test secret"), Encoding.UTF8.GetBytes("How do I open a project?" + token))), signature);
            // HttpClient validates a header value when it is added and throws on a malformed one,
            // so this line checks the token is usable as an Authorization header.
            new HttpClient().DefaultRequestHeaders.Add("Authorization", token);
            Assert.NotEqual(signature, StringGenerator.GenerateStrings("Where are my logs?", "123123-20261211").signature);
            Assert.NotEqual(signature, StringGenerator.GenerateStrings("How do I open a project?", "1-20261211").signature);
        }
    }
}
