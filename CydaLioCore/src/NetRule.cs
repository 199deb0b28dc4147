namespace CydaLio.Core;

/// <summary>
/// Một quy tắc chặn mạng theo đường dẫn (hướng đi, hướng về, đang tạm dừng hay không).
/// </summary>
/// <param name="Owned">true = do Ti Tool tạo.</param>
public sealed record NetRule(string Path, bool Outbound, bool Inbound, bool Paused, bool Owned);
