namespace TordaRen.App.Messages.Map;

/// <summary>
/// The map visual was rebuilt (for instance for a new theme), so its tiles must be drawn again.
/// </summary>
public sealed record MapChangedMessage;
