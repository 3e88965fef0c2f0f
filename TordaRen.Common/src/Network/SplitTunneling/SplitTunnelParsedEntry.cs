namespace TordaRen.Common.Network.SplitTunneling;

/// <summary>
/// Base of the parsed split-tunnel entries; Raw is the text as the user entered it.
/// </summary>
public abstract record SplitTunnelParsedEntry(string Raw);
