/*
 * The plug-in's licence client: asks the licence server (its address is the host's setting
 * WaterMark:LicenceServerUrl) about the saved serial number and the current store's URL.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.WaterMark.Services;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.WaterMark
{
    /// <summary>
    /// Keeps per instance the serial number, one cached licence status, and the errors and debug
    /// text gathered from every server call; errors are only ever added here, so once a call fails
    /// HasErrors stays true for the instance's life.
    /// </summary>
    public class TestDataPlugin
    {
        /// <summary>
        /// Shared by all instances; a call slower than ten seconds throws, and
        /// AskLicenceServerAsync catches that like any other failure.
        /// </summary>
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

        private readonly IConfiguration _configuration;
        private readonly ILocalizationService _localizationService;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;

        private readonly List<string> _errors = new();
        private readonly StringBuilder _debug = new();
        private string _serialNumber;
        private LicenseStatus? _licenseStatus;

        /// <summary>
        /// Read with JsonSerializerOptions.Web, so the server's camelCase names such as status and
        /// extended match these members regardless of case.
        /// </summary>
        private record LicenceAnswer(string Status, bool Extended, string[] Errors);

        public TestDataPlugin(IConfiguration configuration,
            ILocalizationService localizationService,
            ISettingService settingService,
            IStoreContext storeContext,
            WaterMarkSettings waterMarkSettings)
        {
            _configuration = configuration;
            _localizationService = localizationService;
            _settingService = settingService;
            _storeContext = storeContext;
            // Taken once from the settings object given here; only RefreshRegisterAsync reloads
            // it.
            _serialNumber = waterMarkSettings.SerialNumber;
        }

        /// <summary>
        /// Asks the licence server; null when it can't be reached or its answer can't be read
        /// </summary>
        private async Task<LicenceAnswer> AskLicenceServerAsync(string action)
        {
            // A missing serial number is sent as an empty string.
            var request = new { SerialNumber = _serialNumber ?? string.Empty, StoreUrl = await GetStoreUrlAsync() };
            _debug.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {action} request: {JsonSerializer.Serialize(request)}");
            try
            {
                // A missing setting throws inside the try, so it ends like a network failure: an
                // error is recorded and null returned.
                var serverUrl = new Uri(_configuration["WaterMark:LicenceServerUrl"] ?? throw new InvalidOperationException("WaterMark:LicenceServerUrl is not set"));
                using var response = await _httpClient.PostAsJsonAsync(new Uri(serverUrl, $"licence/{action}"), request);
                var answer = await response.Content.ReadAsStringAsync();
                _debug.AppendLine($"{action} answer: {(int)response.StatusCode} {answer}");
                // The body is logged before the status check, so a refused request still leaves
                // its answer in the debug text.
                response.EnsureSuccessStatusCode();

                return JsonSerializer.Deserialize<LicenceAnswer>(answer, JsonSerializerOptions.Web);
            }
            catch (Exception ex)
            {
                _errors.Add($"The licence server can't be asked: {ex.Message}");
                _debug.AppendLine($"{action} failed: {ex.Message}");
                return null;
            }
        }

        public async Task<string> GetStoreUrlAsync()
        {
            return (await _storeContext.GetCurrentStoreAsync()).Url;
        }

        public async Task<LicenseStatus> GetLicenseStatusAsync()
        {
            if (_licenseStatus.HasValue)
                return _licenseStatus.Value;

            var answer = await AskLicenceServerAsync("check");
            // TryParse also accepts numeric strings, so IsDefined rejects a number naming no
            // member; such a number, an unknown name or a null answer all end as ContactToSupport.
            if (Enum.TryParse<LicenseStatus>(answer?.Status, out var status) && Enum.IsDefined(status))
            {
                _licenseStatus = status;
            }
            else
            {
                // A null answer already had its error recorded when the server was asked.
                if (answer != null)
                    _errors.Add($"The licence server's answer can't be read: {answer.Status}");
                // The fallback is cached too, so the server is not asked again until
                // RefreshRegisterAsync clears it.
                _licenseStatus = LicenseStatus.ContactToSupport;
            }

            return _licenseStatus.Value;
        }

        public async Task RefreshRegisterAsync()
        {
            // Loads the settings without a store id and clears the cached status before asking
            // again; the watermark is re-initialised only once the new status is known.
            _serialNumber = (await _settingService.LoadSettingAsync<WaterMarkSettings>()).SerialNumber;
            _licenseStatus = null;
            await GetLicenseStatusAsync();
            WaterMarkPictureService.ReInitializeWatermark();
        }

        public async Task<string> GetMessageAboutLicenceAsync()
        {
            var status = await GetLicenseStatusAsync();
            if (status is LicenseStatus.Registered or LicenseStatus.Development)
                return string.Empty;

            return string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.WaterMark.LicenceMessage"), status, await GetStoreUrlAsync());
        }

        public async Task<bool> RenewTrialPeriodAsync()
        {
            var answer = await AskLicenceServerAsync("trial");
            // Only an Extended of true counts; a null answer adds no errors here beyond the one
            // recorded when asking.
            if (answer?.Extended == true)
                return true;

            _errors.AddRange(answer?.Errors ?? []);
            return false;
        }

        public bool HasErrors() => _errors.Count > 0;

        /// <summary>
        /// Returns the list itself, not a copy.
        /// </summary>
        public IList<string> GetErrors() => _errors;

        public string GetDebug() => _debug.ToString();
    }
}
