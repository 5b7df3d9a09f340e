/*
 * Contract pairing Register, which takes a press callback and returns a string, with Unregister.
 */
using System.Windows.Interop;

namespace BeldaLin.App.ViewModels.Beta;

public interface IHotkeyService
{
    string Register(Action onPressed);
    void Unregister();
}
