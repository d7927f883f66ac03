/*
 * Summarizes one refresh result as an immutable record that compares by value.
 */
using System;

namespace TeldaRex.Contracts;

public sealed record SbiForexRefreshDto(
    DateOnly Date,
    string PublishedAt,
    int Currencies,
    bool Saved);
