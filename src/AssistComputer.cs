/*
 * Immutable record of a computer with its identity, group and add time, whose status always reads
 * "Not enrolled".
 */
namespace CalnoVik;

using System;

public sealed record AssistComputer(Guid Id, string Name, string Group, DateTimeOffset AddedAt)
{
    public string Status => "Not enrolled";
}
