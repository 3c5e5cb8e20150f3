namespace ReactFast.Services;

// =================================================================
// WebSocket-Register-Handshake-Analyse
// =================================================================

public enum WsRegisterProbeResultKind
{
    /// <summary>
    /// Outcome of a WebSocket register attempt; Nack and SessionAlreadyActive are refusals,
    /// distinct from Timeout and Error.
    /// </summary>
    Success,
    SessionAlreadyActive,
    Nack,
    Timeout,
    Error
}
