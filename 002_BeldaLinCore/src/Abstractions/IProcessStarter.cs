namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Opens a path or link with its default handler.
/// </summary>
public interface IProcessStarter
{
    void Start(string path);
}
