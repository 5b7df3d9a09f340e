using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeForegroundHook : IForegroundHook
{
    private Action<nint>? _callback;
    public bool Start(Action<nint> onForegroundChanged) { _callback = onForegroundChanged; return true; }
    public void Stop() => _callback = null;
    public void Dispose() => Stop();
    /// <summary>What Windows does when <paramref name="hwnd"/> comes to the front.</summary>
    public void Fire(nint hwnd) => _callback?.Invoke(hwnd);
}
