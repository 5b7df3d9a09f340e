/*
 * Declares a seam whose Read call returns a CpuTopology value.
 */
namespace BeldaLin.Core.Abstractions;

using BeldaLin.Core.Models;

public interface ICpuTopologyReader
{
    CpuTopology Read();
}
