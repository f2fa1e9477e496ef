/*
 * Builds the delivery quote shown on the clerk's receipt from a cargo manifest and the delivered
 * loads. Build merges manifest rows by cargo kind and counts matching healthy loads against each
 * row up to its expected count. It sums per-load payments from the economy config, adds the
 * complete bonus only when every row is filled, and subtracts the death penalty, passing each sum
 * through ClampMoney. Rows formats the lines as fixed-width text for the receipt table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PurrNet.Packing;
using UnityEngine;

namespace Pirateers
{
    public struct PirateersManifestLine : IPurrEquatable<PirateersManifestLine>
    {
        public PirateersCargoKind kind; public int expected;
        public bool PurrEquals(PirateersManifestLine other) => PurrEquality<PirateersCargoKind>.Equals(other.kind, kind) && other.expected == expected;
    }

    public sealed class PirateersDeliveryQuote : IPurrEquatable<PirateersDeliveryQuote>
    {
        public struct Line
        {
            public PirateersCargoKind kind; public int expected, received, payment; public bool damaged;
            /// <summary>
            /// A row with nothing expected never counts as complete.
            /// </summary>
            public bool Complete => expected > 0 && received == expected;
        }
        public Line[] lines; public int subtotal, bonus, penalty, total;
        /// <summary>
        /// A quote with no lines is never complete, so it earns no bonus.
        /// </summary>
        public bool Complete => lines.Length > 0 && lines.All(l => l.Complete);
        public static PirateersDeliveryQuote Build(PirateersEconomyConfig economy, IReadOnlyList<PirateersManifestLine> manifest,
            IReadOnlyList<PirateersDeliveredLoad> loads, int deaths, int deathPenalty)
        {
            if (!economy) throw new ArgumentNullException(nameof(economy));
            // Non-positive rows are dropped and duplicate kinds are merged, summed as long. For
            // example, Gunpowder rows of 2 and 3 become one row of 5.
            manifest = manifest.Where(m => m.expected > 0).GroupBy(m => m.kind)
                .Select(g => new PirateersManifestLine { kind = g.Key, expected = PirateersEconomyConfig.ClampMoney(g.Sum(m => (long)m.expected)) }).ToArray();
            var quote = new PirateersDeliveryQuote { lines = new Line[manifest.Count] };
            long subtotal = 0;
            for (int row = 0; row < manifest.Count; row++)
            {
                var line = new Line { kind = manifest[row].kind, expected = Math.Max(0, manifest[row].expected) }; long payment = 0;
                // After merging, each kind has a single row, so each load counts at most once.
                // Loads with non-positive or non-finite health are skipped, and loads beyond the
                // expected count are ignored.
                foreach (var load in loads)
                    if (load.kind == line.kind && load.health > 0 && float.IsFinite(load.health) && line.received < line.expected)
                    { line.received++; line.damaged |= load.health < 99.99f; payment += economy.Payment(load.value, load.health); }
                line.payment = PirateersEconomyConfig.ClampMoney(payment); quote.lines[row] = line; subtotal += line.payment;
            }
            quote.subtotal = PirateersEconomyConfig.ClampMoney(subtotal); quote.bonus = quote.Complete ? Math.Max(0, economy.completeDeliveryBonus) : 0;
            // Negative deaths or penalties are treated as zero, and the product is taken as a
            // long. For example, 2 deaths at 50 gives a penalty of 100.
            quote.penalty = PirateersEconomyConfig.ClampMoney((long)Math.Max(0, deaths) * Math.Max(0, deathPenalty));
            quote.total = PirateersEconomyConfig.ClampMoney((long)quote.subtotal + quote.bonus - quote.penalty);
            return quote;
        }
        public static string CargoName(PirateersCargoKind kind) => kind switch
        {
            PirateersCargoKind.HeavyWine => "Heavy wine crate",
            PirateersCargoKind.HeavySugar => "Heavy sugar crate",
            PirateersCargoKind.Gunpowder => "Gunpowder",
            PirateersCargoKind.Turkey => "Turkey",
            _ => kind.ToString()
        };
        /// <summary>
        /// Column widths of 18, 3, 3, 7 and 5 line up with the header written in the clerk's
        /// rowsText.
        /// </summary>
        public string Rows() => string.Join("\n", lines.Select(l => $"{CargoName(l.kind).PadRight(18)} {l.expected,3} {l.received,3} {(l.received == 0 ? "Missing" : l.damaged ? "Damaged" : "Sound").PadRight(7)} {l.payment,5}"));
        public bool PurrEquals(PirateersDeliveryQuote other) => PurrEquality<Line[]>.Equals(other.lines, lines) && subtotal == other.subtotal && bonus == other.bonus && penalty == other.penalty && total == other.total;
    }

}
