/*
 * Log severities ordered by number, from Debug at 0 to Error at 3.
 */
namespace ReactFast.Services;

public enum LogLevel
{
    Debug = 0,
    Info = 1,
    Warning = 2,
    Error = 3
}
