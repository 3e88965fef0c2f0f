namespace TordaRen.Contract.Messages;

/// <summary>
/// Простой класс для передачи текстовой информации через именованный канал.
/// </summary>
public sealed class NamedPipeMessage
{
    /// <summary>
    /// Content is stored as given, with no null check or encoding here.
    /// </summary>
    public NamedPipeMessage(string content)
    {
        Content = content;
    }

    public string Content { get; }
}
