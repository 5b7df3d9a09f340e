namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Lists the installed services.
/// </summary>
public interface IServiceQuery
{
    IReadOnlyList<ServiceInfo> List();
}
