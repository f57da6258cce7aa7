/*
 * Carries the data for merging duplicate KuCoin instrument records: options for a run, a plan made
 * of groups that each describe one duplicate set with its reference counts, and a result that
 * pairs the plan with a backup path, completion time and removed count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalteVan.DB;
using GalteVan.Model;
using Microsoft.EntityFrameworkCore;

namespace GalteVan.Core.DataProviders.Kucoin;

public sealed class KucoinInstrumentIdentityConsolidationOptions
{
    public string? Confirmation { get; init; }
    public string? BackupPath { get; init; }
}

public sealed class KucoinInstrumentIdentityConsolidationPlan
{
    public KucoinInstrumentIdentityConsolidationPlan(IReadOnlyList<KucoinInstrumentIdentityConsolidationGroup> groups)
    {
        // A null list becomes an empty array, so HasChanges and the sums never see null; new(null)
        // gives HasChanges false and both counts 0.
        Groups = groups ?? Array.Empty<KucoinInstrumentIdentityConsolidationGroup>();
    }

    public IReadOnlyList<KucoinInstrumentIdentityConsolidationGroup> Groups { get; }

    public bool HasChanges => Groups.Count > 0;

    public int DuplicateInstrumentCount => Groups.Sum(group => group.DuplicateInstrumentIds.Count);

    /// <summary>
    /// Adds the three reference counts of every group; groups with (2,1,0) and (0,3,1) give 7.
    /// </summary>
    public int ForeignKeyReferenceCount => Groups.Sum(group =>
        group.InstrumentListReferences +
        group.FirstInstrumentMapReferences +
        group.SecondInstrumentMapReferences);

    /// <summary>
    /// A shared plan with no groups, so HasChanges is false and both counts are 0.
    /// </summary>
    public static KucoinInstrumentIdentityConsolidationPlan Empty { get; } =
        new(Array.Empty<KucoinInstrumentIdentityConsolidationGroup>());
}

/// <summary>
/// One duplicate set: a canonical id, the ids listed as duplicates, and three reference counts that
/// ForeignKeyReferenceCount sums.
/// </summary>
public sealed record KucoinInstrumentIdentityConsolidationGroup(
    string IdentityKey,
    int CanonicalInstrumentId,
    string CanonicalDisplaySymbol,
    string ProviderSymbol,
    string MarketType,
    IReadOnlyList<int> DuplicateInstrumentIds,
    int InstrumentListReferences,
    int FirstInstrumentMapReferences,
    int SecondInstrumentMapReferences);

public sealed record KucoinInstrumentIdentityConsolidationResult(
    KucoinInstrumentIdentityConsolidationPlan Plan,
    string BackupPath,
    DateTime CompletedUtc,
    int InstrumentsRemoved);
