/*
 * Keeps each log call as a "level: message" line.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeLogSink : ILogSink
{
    public List<string> Lines { get; } = new();
    public void Log(string level, string message) => Lines.Add($"{level}: {message}");
}
