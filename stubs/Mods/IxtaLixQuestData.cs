// Stand-in data for IxtaLixOnline (not available here): the NPCs, quests and items its quest stand-in serves.
namespace IxtaLixOnline
{
    /// <summary>Quest data, IxtaLix's own shapes: a quest has a giver and a turn-in NPC, objectives ("collect" an item
    /// counted in the inventory and taken on turn-in, or "talk" to an NPC), rewards as the journal shows them ("item",
    /// or "choose" one of the options), and may require another quest done first.</summary>
    public static partial class QuestData
    {
        public const string Json = """
        {
          "maxActive": 10,
          "playerTitle": "Journeyman Adventurer",
          "nothingText": "I have no work for thee today.",
          "npcs": [
            { "id": "britain.towncrier", "names": ["gwen", "crier"], "name": "Gwen the Crier", "role": "TownCrier", "town": "britain" },
            { "id": "britain.warriors", "names": ["guildmaster", "warriors"], "name": "The Warriors' Guildmaster", "role": "WarriorsGuildmaster", "town": "britain" },
            { "id": "britain.tailor", "names": ["edda", "tailor"], "name": "Mistress Edda", "role": "TailorGuildmaster", "town": "britain" },
            { "id": "britain.carpenter", "names": ["rowan", "carpenter"], "name": "Master Rowan", "role": "Carpenter", "town": "britain",
              "nothingText": "The docks are built. Come back when the sea has had its way with them." }
          ],
          "quests": [
            {
              "id": "britain_crier_news", "title": "Word from the Crier", "giver": "britain.towncrier", "turnIn": "britain.warriors", "hint": "the Warriors' hall",
              "text": "Hear me, traveller! The Warriors' Guild wants strong arms, and my voice carries only so far. Walk to their hall and tell the Guildmaster that the crier sent thee.",
              "refuse": "Then the news must find other legs.",
              "progressText": "The Guildmaster keeps his post in the Warriors' hall.",
              "reportText": "So Gwen sent thee. Good - we have need of arms. Take this for thy walk.",
              "objectives": [ { "id": "meet", "kind": "talk", "npc": "britain.warriors", "label": "The Warriors' Guildmaster" } ],
              "rewards": [ { "kind": "item", "prefab": "Coins", "label": "Coins", "count": 10 } ]
            },
            {
              "id": "britain_tailor_hides", "title": "Hides for the Looms", "giver": "britain.tailor", "turnIn": "britain.tailor",
              "text": "Five deer hides, no fewer. The deer keep to the open meadows.",
              "refuse": "The looms will wait, then. They are patient; I am not.",
              "progressText": "Five hides, I said. Count them again.",
              "reportText": "Fine hides! Choose thy payment.",
              "objectives": [ { "id": "hides", "kind": "collect", "prefab": "DeerHide", "label": "Deer hide", "need": 5 } ],
              "rewards": [ { "kind": "choose", "options": [
                { "kind": "item", "prefab": "Coins", "label": "Coins", "count": 40 },
                { "kind": "item", "prefab": "HelmetLeather", "label": "Leather helmet", "count": 1 },
                { "kind": "item", "prefab": "IxtaLix_Moonstone", "label": "Moonstone", "count": 2 } ] } ]
            },
            {
              "id": "britain_carpenter_timber", "title": "Timber for the Docks", "giver": "britain.carpenter", "turnIn": "britain.carpenter", "requires": "britain_crier_news",
              "text": "The docks rot faster than I can mend them. Bring me ten lengths of wood.",
              "refuse": "Then I mend with what I have.",
              "progressText": "Ten lengths of wood, friend.",
              "reportText": "That will hold the pier another winter.",
              "credit": "Fjordstrider",
              "objectives": [ { "id": "wood", "kind": "collect", "prefab": "Wood", "label": "Wood", "need": 10 } ],
              "rewards": [ { "kind": "item", "prefab": "Coins", "label": "Coins", "count": 25 }, { "kind": "item", "prefab": "IxtaLix_Moonstone", "label": "Moonstone", "count": 1 } ]
            }
          ],
          "items": [
            { "prefab": "IxtaLix_Moonstone", "token": "$item_ixtalix_moonstone", "display": "Moonstone", "type": "Material", "weight": 0.5, "stack": 20 }
          ]
        }
        """;
    }
}
