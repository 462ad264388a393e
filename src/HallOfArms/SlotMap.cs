using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelriRen.HallOfArms;

/// <summary>
/// Where the gear goes for each preset, in panel pixels: a layout is a dictionary
/// from slot key to a box on the panel, plus the figure, plaque, hands, runes and stats.
/// </summary>
internal static class SlotMap
{
    /// <summary>The panel's size in its own pixels.</summary>
    public const float Width = 620f, Height = 690f;

    /// <summary>
    /// The smallest width a slot's box may have; <see cref="Problems"/> reports smaller ones.
    /// </summary>
    public const float MinSocket = 40f;

    private static readonly Anatomy[] LeftColumn = { Anatomy.Head, Anatomy.Neck, Anatomy.Chest, Anatomy.Legs, Anatomy.Quiver };
    private static readonly Anatomy[] RightColumn = { Anatomy.Back, Anatomy.Belt, Anatomy.Finger, Anatomy.Trinket, Anatomy.Pack };
    private static readonly string[] StripOrder = { "helm", "chest", "legs", "cape", "utility", "wishbone", "demister" };

    /// <summary>Fills <paramref name="slots"/> with rectangles; <see cref="Problems"/> checks a result.</summary>
    public static Result Layout(ArmsPreset preset, IList<SlotIn> slots) => preset switch
    {
        ArmsPreset.Strip => Strip(slots),
        ArmsPreset.Grid => Grid(slots),
        _ => UoBody(slots),
    };

    /// <summary>
    /// The figure in the middle with a column of body slots on either side, one slot
    /// per anatomy; the rest go to the satchel.
    /// </summary>
    private static Result UoBody(IList<SlotIn> slots)
    {
        Result r = Common(new Box(150, 64, 300, 376), new Box(222, 452, 156, 66),
            new Box(150, 458, 60, 60), new Box(390, 458, 60, 60));
        HashSet<string> placed = new HashSet<string>(StringComparer.Ordinal);
        HashSet<Anatomy> byAnatomy = new HashSet<Anatomy>();
        foreach (SlotIn s in slots)
        {
            if (s.Kind != SlotKind.Gear || byAnatomy.Contains(s.Anatomy)) continue;
            int l = Array.IndexOf(LeftColumn, s.Anatomy), rt = Array.IndexOf(RightColumn, s.Anatomy);
            if (l < 0 && rt < 0) continue;
            float x = l >= 0 ? 66f : 474f;
            float y = 70f + (l >= 0 ? l : rt) * 72f;
            r.Sockets[s.Key] = new Box(x, y, 60, 60);
            placed.Add(s.Key);
            byAnatomy.Add(s.Anatomy);
        }
        Satchel(r, slots, placed, 540f);
        return r;
    }

    /// <summary>A strip of gear slots down the right, beside a smaller figure.</summary>
    private static Result Strip(IList<SlotIn> slots)
    {
        Result r = Common(new Box(56, 64, 344, 390), new Box(150, 468, 172, 62),
            new Box(72, 470, 60, 60), new Box(340, 470, 60, 60));
        HashSet<string> placed = new HashSet<string>(StringComparer.Ordinal);
        int y = 0;
        foreach (string equip in StripOrder)
        {
            if (!Has(slots, equip)) continue;
            r.Sockets[equip] = new Box(428, 66 + y * 56, 50, 50);
            placed.Add(equip);
            y++;
        }
        if (Has(slots, "trinket") && !placed.Contains("trinket"))
        {
            r.Sockets["trinket"] = new Box(494, 66, 50, 50);
            placed.Add("trinket");
        }
        Satchel(r, slots, placed, 548f);
        return r;
    }

    /// <summary>Up to three columns of seven slots to the left of the figure.</summary>
    private static Result Grid(IList<SlotIn> slots)
    {
        Result r = Common(new Box(236, 64, 300, 376), new Box(318, 452, 136, 66),
            new Box(254, 458, 60, 60), new Box(458, 458, 60, 60));
        HashSet<string> placed = new HashSet<string>(StringComparer.Ordinal);
        int i = 0;
        foreach (SlotIn s in slots)
        {
            if (s.Kind == SlotKind.Quick) continue;
            int col = i / 7, row = i % 7;
            if (col >= 3) break;
            r.Sockets[s.Key] = new Box(24 + col * 68, 64 + row * 66, 58, 58);
            placed.Add(s.Key);
            i++;
        }
        Satchel(r, slots, placed, 548f);
        if (r.SatchelLabelY >= 0 && !AnyIn(r, slots, placed)) r.SatchelLabelY = -1;   // nothing came: no label for nothing
        return r;
    }

    private static Result Common(Box doll, Box plaque, Box main, Box off) => new Result
    {
        Doll = doll, Plaque = plaque, MainHand = main, OffHand = off,
        Runes = new Box(570, 70, MinSocket, 270),
        PouchLabelY = 616f,
        Stats = new Box(330, 606, 230, 64),
    };

    /// <summary>
    /// Lays the slots nothing else placed in a row at <paramref name="y"/>, with an
    /// overflow row below that replaces the stats box, and the quick slots along the
    /// bottom. <paramref name="placed"/> is what is already down.
    /// </summary>
    private static void Satchel(Result r, IList<SlotIn> slots, HashSet<string> placed, float y)
    {
        List<SlotIn> rest = new List<SlotIn>();
        foreach (SlotIn s in slots)
            if (s.Kind != SlotKind.Quick && !placed.Contains(s.Key)) rest.Add(s);
        // More than seven leftovers shrink the chips so more fit on one row.
        float size = rest.Count > 7 ? 46f : 52f;
        float pitch = size + 8f;
        int perRow = (int)((560f - 100f) / pitch);   // 100 is where the row's chips begin
        for (int i = 0; i < rest.Count && i < perRow; i++)
            r.Sockets[rest[i].Key] = new Box(100f + i * pitch, y, size, size);
        for (int i = perRow; i < rest.Count; i++)
        {
            int j = i - perRow;
            float xx = 300f + j * (size + 6);
            if (xx + size > 560f) break;
            r.Sockets[rest[i].Key] = new Box(xx, 606f, size, size);
            r.Stats = new Box(0, 0, 0, 0);   // the overflow row takes the stats box's place
        }
        r.SatchelLabelY = rest.Count > 0 ? y + 18f : -1f;
        int q = 0;
        foreach (SlotIn s in slots)
            if (s.Kind == SlotKind.Quick)
            {
                r.Sockets[s.Key] = new Box(100f + q * 60f, 606f, 52, 52);
                q++;
            }
    }

    private static bool Has(IList<SlotIn> slots, string key)
    {
        foreach (SlotIn s in slots) if (s.Key == key) return true;
        return false;
    }

    private static bool AnyIn(Result r, IList<SlotIn> slots, HashSet<string> placed)
    {
        foreach (SlotIn s in slots)
            if (s.Kind != SlotKind.Quick && !placed.Contains(s.Key) && r.Sockets.ContainsKey(s.Key)) return true;
        return false;
    }

    /// <summary>
    /// Lists every box that leaves the panel, every slot smaller than <see cref="MinSocket"/>,
    /// and every pair of boxes that overlap.
    /// </summary>
    public static List<string> Problems(Result r)
    {
        List<string> bad = new List<string>();
        List<KeyValuePair<string, Box>> all = new List<KeyValuePair<string, Box>>(r.Sockets);
        all.Add(new KeyValuePair<string, Box>("(figure)", r.Doll));
        all.Add(new KeyValuePair<string, Box>("(plaque)", r.Plaque));
        all.Add(new KeyValuePair<string, Box>("(main hand)", r.MainHand));
        all.Add(new KeyValuePair<string, Box>("(off hand)", r.OffHand));
        all.Add(new KeyValuePair<string, Box>("(runes)", r.Runes));
        if (r.Stats.W > 0) all.Add(new KeyValuePair<string, Box>("(stats)", r.Stats));
        for (int i = 0; i < all.Count; i++)
        {
            if (!all[i].Value.Inside(Width, Height)) bad.Add(all[i].Key + " " + all[i].Value + " leaves the panel");
            if (r.Sockets.ContainsKey(all[i].Key) && all[i].Value.W < MinSocket) bad.Add(all[i].Key + " is smaller than " + MinSocket);
            for (int j = i + 1; j < all.Count; j++)
                if (all[i].Value.Overlaps(all[j].Value)) bad.Add(all[i].Key + " " + all[i].Value + " overlaps " + all[j].Key + " " + all[j].Value);
        }
        return bad;
    }

    /// <summary>
    /// One slot to lay out: its key, where on the body it sits, and its kind.
    /// </summary>
    public struct SlotIn
    {
        public string Key;
        public Anatomy Anatomy;
        public SlotKind Kind;
        public SlotIn(string key, Anatomy anatomy, SlotKind kind) { Key = key; Anatomy = anatomy; Kind = kind; }
    }

    /// <summary>A rectangle on the panel's own canvas, left-up.</summary>
    public struct Box
    {
        public float X, Y, W, H;
        public Box(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }
        public bool Overlaps(Box o) => X < o.X + o.W && o.X < X + W && Y < o.Y + o.H && o.Y < Y + H;
        public bool Inside(float w, float h) => X >= 0 && Y >= 0 && X + W <= w && Y + H <= h;
        public override string ToString() => $"[{X:0},{Y:0} {W:0}x{H:0}]";
    }

    public sealed class Result
    {
        /// <summary>Slot key -> box.</summary>
        public readonly Dictionary<string, Box> Sockets = new Dictionary<string, Box>(StringComparer.Ordinal);
        /// <summary>The figure.</summary>
        public Box Doll;
        /// <summary>The hall's plaque.</summary>
        public Box Plaque;
        /// <summary>The two hands.</summary>
        public Box MainHand, OffHand;
        /// <summary>The column of rune chips.</summary>
        public Box Runes;
        /// <summary>The satchel's label, if drawn; negative when there is nothing in it.</summary>
        public float SatchelLabelY = -1f;
        /// <summary>The pouch's label.</summary>
        public float PouchLabelY;
        /// <summary>The stats box; a zero width means it has no place on this preset.</summary>
        public Box Stats;
    }
}
