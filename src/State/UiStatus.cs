/*
 * Four UI states numbered from 0: WELCOME is 0, and the rest take 1 to 3 in order.
 */
namespace ReactFast.State;

public enum UiStatus
{
    WELCOME = 0,
    LOADING,
    PRINTING,
    PRINT_FAILED
}
