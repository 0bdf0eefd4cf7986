/*
 * Carries a test's success flag and message, plus the raw reply as hex text and the registers
 * read; both strings and the list start empty.
 */
namespace AlneTo.Desktop.Models;

public sealed class ModbusTcpTestResult
{
    public bool IsSuccess { get; set; }
    public string Message { get; set; } = string.Empty;
    public string RawResponseHex { get; set; } = string.Empty;
    public IReadOnlyList<ushort> Registers { get; set; } = Array.Empty<ushort>();
}
