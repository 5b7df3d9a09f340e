using BeldaLin.Core.Companion.Account;

namespace BeldaLin.Tests.Fakes;

/// <summary>The older companion app's config.json as text; null means no file.</summary>
public sealed class FakeCompanionConfigSource : ICompanionConfigSource
{
    public string? Text { get; set; }
    public bool Exists() => Text != null;
    public string ReadAllText() => Text ?? throw new FileNotFoundException();
}
