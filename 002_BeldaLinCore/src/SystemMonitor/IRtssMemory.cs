/*
 * One call returns all of its memory contents as a single byte array.
 */
namespace BeldaLin.Core.SystemMonitor;

public interface IRtssMemory
{
    byte[] ReadAll();
}
