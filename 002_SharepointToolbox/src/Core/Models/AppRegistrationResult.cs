/*
 * Immutable outcome of an app registration attempt, created only through three factory methods:
 * success carries an AppId, failure carries an ErrorMessage, and fallback sets IsFallback with
 * both values null.
 */
namespace SharepointToolbox.Core.Models;

public class AppRegistrationResult
{
    public bool IsSuccess { get; }
    public bool IsFallback { get; }
    public string? AppId { get; }
    public string? ErrorMessage { get; }

    private AppRegistrationResult(bool isSuccess, bool isFallback, string? appId, string? errorMessage)
    {
        IsSuccess = isSuccess;
        IsFallback = isFallback;
        AppId = appId;
        ErrorMessage = errorMessage;
    }

    public static AppRegistrationResult Success(string appId) =>
        new(true, false, appId, null);

    public static AppRegistrationResult Failure(string errorMessage) =>
        new(false, false, null, errorMessage);

    public static AppRegistrationResult FallbackRequired() =>
        new(false, true, null, null);
}
