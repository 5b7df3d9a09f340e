/*
 * Gives one sign-in provider a display label and a command that calls the start callback with that
 * provider's own name.
 */
using System;
using System.Windows.Input;

namespace BeldaLin.App.ViewModels.Companion;

public class ProviderVm
{
    public string Name { get; }

    public string Label { get; }

    public ICommand SignInCommand { get; }

    public ProviderVm(string name, Action<string> start, Func<bool> canStart)
    {
        Name = name;
        // Only the first letter is upper-cased, so a name of "abc" gives the label "Sign in with
        // Abc".
        Label = "Sign in with " + (name.Length <= 0 ? name : char.ToUpperInvariant(name[0]) + name[1..]);
        SignInCommand = new RelayCommand(() => start(name), canStart);
    }

    public override string ToString() => Label;
}
