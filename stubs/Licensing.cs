// Stand-in for the licensing client and the licence server it asks (MelteBex.Components.Licensing.RLM).
// No licence server can be had here: every check is refused, whatever key, file or setting is given.
using Microsoft.Extensions.Logging;

namespace MelteBex.Components.Licensing.RLM
{
    /// <summary>
    /// Where the licence controller looks for licences.
    /// </summary>
    public class LicenseControllerSettings
    {
        /// <summary>
        /// A licence file or a folder holding licence files.
        /// </summary>
        public string? LicensePath { get; set; }
    }

    /// <summary>
    /// The answer to a licence check.
    /// </summary>
    public class CheckLicenseResult
    {
        public bool IsLicenseValid { get; init; }
    }

    /// <summary>
    /// What the licence server said last.
    /// </summary>
    public class LicenseResponse
    {
        public string LastErrorMessage { get; set; } = "";
    }

    /// <summary>
    /// Checks a licence against the licence server. This stand-in always refuses.
    /// </summary>
    public class LicenseController
    {
        private readonly LicenseControllerSettings mSettings;
        private readonly ILogger mLogger;

        public LicenseController(LicenseControllerSettings settings, ILoggerFactory loggerFactory)
        {
            mSettings = settings;
            mLogger = loggerFactory.CreateLogger<LicenseController>();
        }

        public LicenseResponse LicenseResponse { get; } = new();

        /// <summary>
        /// Asks the licence server. The answer is always: not valid.
        /// </summary>
        /// <param name="feature">Accepted and ignored.</param>
        public CheckLicenseResult CheckLicense(string? feature)
        {
            LicenseResponse.LastErrorMessage = $"The license server refused the license at '{mSettings.LicensePath}'.";
            mLogger.LogWarning(LicenseResponse.LastErrorMessage);
            return new CheckLicenseResult { IsLicenseValid = false };
        }
    }
}
