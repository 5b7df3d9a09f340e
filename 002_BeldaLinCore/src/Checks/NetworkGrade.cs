namespace BeldaLin.Core.Checks;

/// <summary>The bufferbloat grade of a network test, A best and F worst.</summary>
public enum NetworkGrade
{
    A,
    B,
    C,
    D,
    F,
}
