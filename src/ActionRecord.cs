/*
 * Holds one action entry as six immutable strings, compared by value.
 */
namespace NORVIVO;

public sealed record ActionRecord(
    string Time, string AlertNo, string Action,
    string Target, string Detail, string Result);
