/*
 * Mouse state held in memory; Write always succeeds, and a null State makes Read return null.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeMouseSettings : IMouseSettings
{
    public MouseState? State { get; set; }
    public MouseState? Read() => State;
    public bool Write(MouseState state) { State = state; return true; }
}
