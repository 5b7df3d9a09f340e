using System;

namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Hardware inventory for a machine. Fields are nullable because hardware rows
/// may be missing on virtualized or reduced-configuration systems.
/// </summary>
public record PcParts(
    String? Processor = null,
    String? GraphicsCard = null,
    String? Motherboard = null,
    String? Memory = null,
    String? Storage = null);
