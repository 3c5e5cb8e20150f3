/*
 * Five possible outcomes of a registration probe, with Success first at value 0.
 */
namespace ReactFast.Services;

public enum WsRegisterProbeResultKind
{
    Success,
    SessionAlreadyActive,
    Nack,
    Timeout,
    Error
}
