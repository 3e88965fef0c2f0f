namespace TordaRen.Contract.Request.Report;

/// <summary>
/// Представляет информацию о текстовом файле, предназначенном для прикрепления к составной части запроса.
/// </summary>
public sealed class AttachedTextFileInfo
{
    /// <summary>
    /// Имя свойства, с которым ассоциируется файл.
    /// </summary>
    public string PropertyName { get; }
    /// <summary>
    /// Имя файла, включая расширение.
    /// </summary>
    public string FileName { get; }
    /// <summary>
    /// Поток с содержимым файла.
    /// </summary>
    public Stream FileStream { get; }

    /// <summary>
    /// The stream is stored as passed, not copied or disposed here. Whoever created it must keep it
    /// open while it is read and dispose it afterwards.
    /// </summary>
    public AttachedTextFileInfo(string propertyName, string fileName, Stream fileStream)
    {
        PropertyName = propertyName;
        FileName = fileName;
        FileStream = fileStream;
    }
}
