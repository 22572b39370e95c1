using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DistractionGrenade;

/// <summary>
/// Per-enemy rig fixes, keyed by the enemy's root prefab name.
/// An enemy with no entry gets the plain heuristic.
/// </summary>
internal static class EnemyOverrides
{
    /// <summary>
    /// Keys must equal Key(enemy) exactly, since the default string comparer is case-sensitive.
    /// Every enemy of a kind shares one Override instance.
    /// </summary>
    private static readonly Dictionary<string, Override> Table = new()
    {
        ["Bowtie"] = new Override()
            .As("wing 1", DanceDriver.Part.ArmL)
            .As("wing 2", DanceDriver.Part.ArmR),

        ["Upscream"] = new Override()
            .SkipSubtree("_03_")
            .AttachTo("^leg_(front|back)_03_([LR])$", "leg_$1_02_$2"),

        ["Beamer"] = new Override()
            .KeepLimbRoots()
            .KeepLevel("^mesh_foot$")
            .EndAt(@"^\[ANIM FOOT [LR]\]$", "mesh_leg_02")
            .BendKnees(),

        ["Floater"] = new Override()
            .SkipNames("Bucket"),

        ["Oogly"] = new Override().RootNamed("Oogly"),

        ["Heart Hugger"] = new Override().RootNamed("Segment 1"),

        ["Tricycle"] = new Override()
            .SkipSubtree(@"_Pose\d")
            .SkipNames("IdleOffset"),

        ["Gnome"] = new Override().SkipNames("ARM SWING"),

        ["Robe"] = new Override()
            .SkipNames("Hand Position"),

        ["Shadow"] = new Override()
            .SkipSubtree(@"Arm Rig|Arm Point|DownPos|Elbow Bend|Swing Point|Bend Point"),

        ["Spinny"] = new Override().SkipNames(@"hand_(closed|grabbed|idle|open)"),

        ["Tumbler"] = new Override().SkipNames("^Arms - "),
    };

    /// <summary>This enemy's override, or null for the plain heuristic.</summary>
    public static Override For(Enemy enemy)
    {
        if (enemy == null) return null;
        return Table.TryGetValue(Key(enemy), out var o) ? o : null;
    }

    public static string Key(Enemy enemy)
    {
        // Example: "Enemy - Heart Hugger(Clone)" gives "Heart Hugger", where 8 is the length of
        // "Enemy - ". Without an EnemyParent the transform's scene root is used.
        var name = (enemy.EnemyParent != null ? enemy.EnemyParent.gameObject : enemy.transform.root.gameObject).name;
        if (name.StartsWith("Enemy - ")) name = name.Substring(8);
        int i = name.IndexOf("(Clone)");
        if (i >= 0) name = name.Substring(0, i);
        return name.Trim();
    }

    /// <summary>The first transform under <paramref name="top"/> (itself included)
    /// with this name, or null.</summary>
    public static Transform FindNamed(Transform top, string name)
    {
        // Inactive bones are searched too. The match is exact and case-sensitive, and among
        // duplicate names the first in GetComponentsInChildren order wins.
        foreach (var t in top.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        return null;
    }

    internal class Override
    {
        /// <summary>Name of the bone to use in place of the enemy root.</summary>
        public string Root;

        /// <summary>Name of the node to use as the body.</summary>
        public string Body;

        /// <summary>Bones whose own name matches are skipped.</summary>
        public Regex Skip;

        /// <summary>Bones under a node whose name matches are skipped, with the whole subtree.</summary>
        public Regex SkipTree;

        /// <summary>Bones whose name matches are kept at one level.</summary>
        public Regex Level;

        /// <summary>Keep the limb roots as found.</summary>
        public bool NoReroot;

        /// <summary>Let the middle bone bend instead of fitting the chain.</summary>
        public bool BendKnee;

        public Override BendKnees() { BendKnee = true; return this; }

        // Limb root pattern to end node name (found under the same limb root).
        public List<KeyValuePair<Regex, string>> Ends = new();

        public Override EndAt(string rootPattern, string endReplacement)
        { Ends.Add(new(new(rootPattern, RegexOptions.IgnoreCase), endReplacement)); return this; }

        public Transform EndNodeFor(Transform limbRoot, string rootName)
        {
            // The first matching pattern decides, even when its end node is not found, and later
            // entries are not tried. Replace swaps only the matched part, so an anchored pattern
            // turns the whole name into the end name.
            foreach (var kv in Ends)
                if (kv.Key.IsMatch(rootName))
                    return FindNamed(limbRoot, kv.Key.Replace(rootName, kv.Value));
            return null;
        }

        public Override KeepLimbRoots() { NoReroot = true; return this; }


        /// <summary>Pattern of bones kept at one level.</summary>
        public Override KeepLevel(string pattern)
        { Level = new(pattern, RegexOptions.IgnoreCase); return this; }

        /// <summary>
        /// This and the other two setters replace any earlier pattern, so several names go in one
        /// alternation. As, EndAt and AttachTo append instead.
        /// </summary>
        public Override SkipNames(string pattern)
        { Skip = new(pattern, RegexOptions.IgnoreCase); return this; }

        public Override SkipSubtree(string pattern)
        { SkipTree = new(pattern, RegexOptions.IgnoreCase); return this; }

        /// <returns>True if this bone should be given up on.</returns>
        public bool Skips(Transform t, Transform root)
        {
            if (Skip != null && Skip.IsMatch(t.name)) return true;
            if (SkipTree != null)
                // Walk up from the bone to the root: a matching ancestor skips its whole subtree.
                for (var p = t; p != null && p != root; p = p.parent)
                    if (SkipTree.IsMatch(p.name)) return true;

            return false;
        }

        public Override RootNamed(string name)
        { Root = name; return this; }

        public Override BodyNamed(string name)
        { Body = name; return this; }

        // Bone name pattern to the part that bone is forced to play.
        public List<KeyValuePair<Regex, DanceDriver.Part>> Assign = new();

        public Override As(string pattern, DanceDriver.Part part)
        { Assign.Add(new(new(pattern, RegexOptions.IgnoreCase), part)); return this; }

        public DanceDriver.Part Forced(string boneName)
        {
            // The first pattern added wins. Patterns match anywhere in the name unless written
            // with ^ and $.
            foreach (var kv in Assign)
                if (kv.Key.IsMatch(boneName)) return kv.Value;
            return DanceDriver.Part.None;
        }

        // Piece name pattern to the name of the anchor it attaches to.
        public List<KeyValuePair<Regex, string>> Attach = new();

        public Override AttachTo(string piecePattern, string anchorReplacement)
        { Attach.Add(new(new(piecePattern, RegexOptions.IgnoreCase), anchorReplacement)); return this; }

        public string AnchorFor(string pieceName)
        {
            foreach (var kv in Attach)
                if (kv.Key.IsMatch(pieceName)) return kv.Key.Replace(pieceName, kv.Value);
            return null;
        }

    }
}
