/*
 * Models a setup flow: display fields with options, categories of groups that each offer tiers,
 * and pages with options, an optional slider and presets, where each choice carries a map of keys
 * to the values it writes. OnboardingSpec.Check walks every part and yields one message for each
 * rule broken. It is an iterator, so nothing is checked until a caller enumerates it, and it can
 * be enumerated again after the lists change. Its helpers compare key sets ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Verdite.Core
{
    internal sealed class OnboardingSpec
    {
        public int Version { get; set; } = 1;

        /// <summary>
        /// Keys are looked up ignoring case as long as this initial dictionary is kept rather than
        /// replaced.
        /// </summary>
        public Dictionary<string, string> Defaults { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Nullable, so a spec with no strings block holds null here instead of an undefined
        /// JsonElement.
        /// </summary>
        public JsonElement? Strings { get; set; }

        public string Existing { get; set; }
        public string Welcome { get; set; }
        public string WelcomeAgain { get; set; }

        public List<SetupField> Display { get; set; } = new List<SetupField>();
        public List<SetupCategory> Categories { get; set; } = new List<SetupCategory>();
        public List<SetupPage> Pages { get; set; } = new List<SetupPage>();

        /// <summary>
        /// The faults the flow contains.  Empty means none were found.
        /// </summary>
        public IEnumerable<string> Check()
        {
            foreach (SetupField f in Display)
            {
                // Original is a zero-based index into Options, so with three options only 0 to 2
                // pass, and 3 or -1 is reported. A null Original is skipped.
                if (f.Original is int bad && (bad < 0 || bad >= f.Options.Count))
                    yield return $"display.{f.Id}: original {bad} is not an option";
            }
            foreach (SetupCategory c in Categories)
            foreach (SetupGroup g in c.Groups)
            {
                if (g.Tiers.Count != 3)
                    yield return $"{c.Id}.{g.Id}: {g.Tiers.Count} tiers, not 3";
                // Each tier is reduced to its keys, sorted ignoring case and joined with commas.
                // For example, {b, A} gives "A,b" and {a, B} gives "a,B", and Distinct counts
                // these as one. More than one signature means the tiers write different key sets.
                if (Distinct(g.Tiers, t => string.Join(",", t.Set.Keys.Order(StringComparer.OrdinalIgnoreCase))) > 1)
                    yield return $"{c.Id}.{g.Id}: its tiers write different keys";
                // A single tier would trivially agree with itself, so this needs at least two.
                // Only the first tier's keys are walked. A tier that lacks one of them makes Every
                // fail, so no message is given for that key.
                if (g.Tiers.Count > 1) foreach (string k in g.Tiers[0].Set.Keys)
                {
                    bool same = Every(g.Tiers, t => t.Set.TryGetValue(k, out string v)
                                                    && Onboarding.SameText(v, g.Tiers[0].Set[k]));
                    // One message is yielded per key whose value Onboarding.SameText reports as
                    // equal in every tier.
                    if (same) yield return $"{c.Id}.{g.Id}: every tier writes {k} alike";
                }
            }
            foreach (SetupPage p in Pages)
            {
                if (p.Presets.Count != 3)
                    yield return $"page {p.Id}: {p.Presets.Count} presets, not 3";
                if (Distinct(p.Options, o => string.Join(",", o.Set.Keys.Order(StringComparer.OrdinalIgnoreCase))) > 1)
                    yield return $"page {p.Id}: its options write different keys";
                // The slider owns its key, so any page option that also writes that key is
                // reported.
                if (p.Slider is SetupSlider sl && Any(p.Options, o => o.Set.ContainsKey(sl.Key)))
                    yield return $"page {p.Id}: an option writes the slider's key {sl.Key}";
            }
        }

        /// <summary>
        /// Counts distinct projected strings, ignoring case; an empty sequence gives 0,
        /// which callers treat like 1 (no conflict).
        /// </summary>
        static int Distinct<T>(IEnumerable<T> items, Func<T, string> key)
        {
            // The HashSet ignores case, so projections differing only in case collapse into one
            // entry.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var i in items) seen.Add(key(i));
            return seen.Count;
        }
        /// <summary>
        /// Returns true for an empty sequence. In Check the call is only reached with two or more
        /// tiers.
        /// </summary>
        static bool Every<T>(IEnumerable<T> items, Func<T, bool> p)
        { foreach (var i in items) if (!p(i)) return false; return true; }
        /// <summary>
        /// Returns false for an empty sequence, so a page with no options never reports a
        /// slider-key clash.
        /// </summary>
        static bool Any<T>(IEnumerable<T> items, Func<T, bool> p)
        { foreach (var i in items) if (p(i)) return true; return false; }
    }

    internal sealed class SetupField
    {
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        public List<SetupOption> Options { get; set; } = new List<SetupOption>();
        public string Tip { get; set; }
        public string Suggest { get; set; }
        public bool Slider { get; set; }
        /// <summary>
        /// Both are nullable indices into Options. Check validates only Original.
        /// </summary>
        public int? Default { get; set; }
        public int? Original { get; set; }
    }

    internal sealed class SetupOption
    {
        public string Label { get; set; } = "";
        public Dictionary<string, string> Set { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public double? Match { get; set; }
    }

    internal sealed class SetupCategory
    {
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        public List<SetupGroup> Groups { get; set; } = new List<SetupGroup>();
    }

    internal sealed class SetupGroup
    {
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        public List<SetupTier> Tiers { get; set; } = new List<SetupTier>();
    }

    internal sealed class SetupTier
    {
        public string Desc { get; set; } = "";
        public string Label { get; set; }
        public bool Cost { get; set; }
        public Dictionary<string, string> Set { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class SetupPage
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public List<string> Body { get; set; } = new List<string>();
        public string Label { get; set; } = "";
        public List<SetupPageOption> Options { get; set; } = new List<SetupPageOption>();
        public SetupSlider Slider { get; set; }
        public List<SetupPageChoice> Presets { get; set; } = new List<SetupPageChoice>();
        public string Follows { get; set; }
    }

    internal sealed class SetupPageOption
    {
        public string Label { get; set; } = "";
        public string Desc { get; set; }
        public Dictionary<string, string> Set { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public double? Value { get; set; }
    }

    internal sealed class SetupSlider
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public double Min { get; set; }
        public double Max { get; set; }
        /// <summary>
        /// Format is kept as a printf-style pattern in text, and nothing in this code applies it.
        /// </summary>
        public double Step { get; set; } = 0.25;
        public string Format { get; set; } = "%.2f";
        public string MinLabel { get; set; }
        public string Tip { get; set; }
    }

    internal sealed class SetupPageChoice
    {
        /// <summary>
        /// Option and Value are value types, so the copy shares no state with its source.
        /// </summary>
        public SetupPageChoice Clone()
            => new SetupPageChoice { Option = Option, Value = Value };

        /// <summary>
        /// The default -1 lies outside every valid zero-based option index.
        /// </summary>
        public int Option { get; set; } = -1;
        public double? Value { get; set; }
    }
}
