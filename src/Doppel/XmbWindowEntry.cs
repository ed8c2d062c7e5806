namespace Doppel;

/// <summary>
/// XMB のウィンドウ一覧の 1 行。CanMove は「固定されておらず、別デスクトップへ移動できる」を表します。
/// </summary>
public sealed record XmbWindowEntry(nint Handle, string Title, string ProcessName, bool IsPinned, bool CanMove);
