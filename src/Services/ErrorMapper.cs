/*
 * Turns backend error codes into a short user message and a longer technical note, with generic
 * fallbacks for null and unknown codes.
 */
namespace ReactFast.Services;

public static class ErrorMapper
{
    public static string MapErrorToUserMessage(string? errorCode)
    {
        // Matching is exact and case-sensitive, so "timeout" falls through to the default.
        return errorCode switch
        {
            "DEVICE_NOT_FOUND" => "Device not found, please check the serial number.",
            "BADGE_EXISTS" => "The badge already exists.",
            "NETWORK_ERROR" => "Network error, please check your connection.",
            "TIMEOUT" => "Request timed out. Please try again.",
            _ => "An unexpected error occurred."
        };
    }

    public static string MapErrorToTechDetails(string? errorCode)
    {
        // Lists the same four codes as MapErrorToUserMessage, so both switches need the same
        // cases.
        return errorCode switch
        {
            "DEVICE_NOT_FOUND" => "Failed to retrieve device information from the backend.",
            "BADGE_EXISTS" => "The requested badge already exists in the system.",
            "NETWORK_ERROR" => "The network request failed due to a connectivity issue.",
            "TIMEOUT" => "The request timed out due to server or network issues.",
            _ => "No details available for the error."
        };
    }
}
