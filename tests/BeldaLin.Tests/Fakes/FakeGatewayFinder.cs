/*
 * A gateway address the test sets; null stands for no gateway.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeGatewayFinder : IGatewayFinder
{
    public string? Gateway { get; set; } = "router.test";
    public string? GetDefaultGatewayAddress() => Gateway;
}
