using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services
{
    /// <summary>
    /// Imports, stores and clears the MSP logo.
    /// </summary>
    public interface IBrandingService
    {
        Task<LogoData> ImportLogoAsync(string filePath);
        Task<LogoData> ImportLogoFromBytesAsync(byte[] bytes);
        /// <summary>
        /// Stores the logo that GetMspLogoAsync returns.
        /// </summary>
        Task SaveMspLogoAsync(LogoData logo);
        Task ClearMspLogoAsync();
        /// <summary>Returns the active MSP logo, or null if none configured.</summary>
        Task<LogoData?> GetMspLogoAsync();
    }
}
