/*
 * Builds a text page of what the local player's gear gives. Toggle opens the page through
 * HallPage, passing Refresh as its callback, and keeps the created text in a shared field. Refresh
 * rebuilds the whole text from the player on each call and returns early when that field or the
 * player is null. A damage type is listed only when its modifier isn't Normal.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelriRen.HallOfArms;

/// <summary>
/// The gear stats page: armour, carry weight, movement, eitr regeneration and
/// every damage type that is not taken normally.
/// </summary>
internal static class StatsPage
{
    static TextMeshProUGUI _text;

    public static void Toggle()
    {
        RectTransform root = HallPage.Open("stats", "What you wear gives", Refresh);
        // When Open gives no root, the field is cleared so that Refresh has no text to write to
        // and returns early.
        if (root == null) { _text = null; return; }
        _text = HallPage.Text(root, 0f, 0f, 0f, 400f, 16f, TextAlignmentOptions.TopLeft, HallPage.Ink(false), "");
        Refresh();
    }

    static void Refresh()
    {
        Player p = Player.m_localPlayer;
        if (_text == null || p == null) return;
        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"Armour  <b>{p.GetBodyArmor():0}</b>");
        sb.AppendLine($"Carry  <b>{p.GetInventory().GetTotalWeight():0}</b> of {p.GetMaxCarryWeight():0}");
        sb.AppendLine("Movement  <b>" + Signed(p.GetEquipmentMovementModifier()) + "</b>");
        sb.AppendLine("Eitr regeneration  <b>" + Signed(p.GetEquipmentEitrRegenModifier()) + "</b>");
        sb.AppendLine();
        HitData.DamageModifiers m = p.GetDamageModifiers();
        // Counts the damage lines written, so the fallback line appears only when every type is
        // Normal.
        int lines = 0;
        lines += Line(sb, "Blunt", m.m_blunt);
        lines += Line(sb, "Slash", m.m_slash);
        lines += Line(sb, "Pierce", m.m_pierce);
        lines += Line(sb, "Fire", m.m_fire);
        lines += Line(sb, "Frost", m.m_frost);
        lines += Line(sb, "Lightning", m.m_lightning);
        lines += Line(sb, "Poison", m.m_poison);
        lines += Line(sb, "Spirit", m.m_spirit);
        if (lines == 0) sb.AppendLine("No resistances or weaknesses.");
        _text.text = sb.ToString();
    }

    static string Signed(float fraction)
    {
        float pct = fraction * 100f;
        // For example, 0.05 becomes "+5%", -0.1 becomes "-10%" and zero shows "+0%".
        return (pct >= 0f ? "+" : "") + pct.ToString("0") + "%";
    }

    static int Line(StringBuilder sb, string name, HitData.DamageModifier mod)
    {
        // Returns 0 so that a Normal type adds nothing to the count in Refresh.
        if (mod == HitData.DamageModifier.Normal) return 0;
        // Inserts a space before each capital that isn't first, then lowercases, so a name like
        // VeryWeak becomes "very weak".
        string word = System.Text.RegularExpressions.Regex.Replace(mod.ToString(), "(?<!^)([A-Z])", " $1").ToLowerInvariant();
        sb.AppendLine($"{name}  <b>{word}</b>");
        return 1;
    }
}
