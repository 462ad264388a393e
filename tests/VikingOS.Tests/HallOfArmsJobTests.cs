// Hall of Arms in the game: the slot rows below the bag, the self-tests and unpack, the panel (P) and its pages,
// quick slots and the quick bar; other mods' slots, the VikingSlots API (through its example caller) and the AzuEPI migration
// in games of their own.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelriRen;
using VelriRen.Configuration;
using VelriRen.HallOfArms;
using Xunit;

namespace VikingOS.Tests
{
    [Collection("host")]
    public class HallOfArmsJobTests
    {
        private readonly HostFixture _game;
        public HallOfArmsJobTests(HostFixture game) { _game = game; }

        private Player Me => _game.Host.Player;
        private Inventory Inv => Me.GetInventory();
        private static Vector2i Cell(string slot) { ArmsEngine.PlayerBox.Cells.TryGet(slot, out int c); return ArmsEngine.PlayerBox.PosOf(c); }
        private ItemDrop.ItemData At(string slot) { Vector2i p = Cell(slot); return Inv.GetItemAt(p.x, p.y); }
        private ItemDrop.ItemData Spawned(string prefab)
        {
            _game.Run("spawn " + prefab);
            return Inv.GetAllItems().Last(i => i.m_dropPrefab?.name == prefab);
        }

        // The host's `equip` takes the first item of that name; these tests wear the very item they spawned.
        private void Equip(ItemDrop.ItemData item)
        {
            Assert.True(Me.EquipItem(item));
            _game.Run("frames 2");
        }

        // A click on a cell of the inventory (it opens), as the pointer gives it: picks up, or puts down what is carried.
        private void Click(Vector2i p, string how = "") => _game.Run($"cell {p.x} {p.y} {how}");

        private Vector2i FreeBagCell()
        {
            for (int y = ArmsEngine.PlayerBox.BagRows - 1; y >= 0; y--)
                for (int x = 0; x < Inv.GetWidth(); x++)
                    if (Inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            throw new InvalidOperationException("the bag is full");
        }

        [Fact]
        public void TheSlotSelfTestsPassAndAnUnknownWordGivesTheReport()
        {
            string all = _game.Run("vikingos_slotstest all");
            Assert.Contains("slotstest: 30 passed, 0 failed.", all);
            Assert.DoesNotContain("FAIL", all);
            string report = _game.Run("vikingos_slotstest everything");
            Assert.Contains("Hall of Arms: setting Auto, AzuEPI not installed, wanted True.", report);
            Assert.Matches(@"Bag 4 rows, slot rows 4-6, inventory height 7, bag free cells \d+\.", report);
            Assert.Contains("helm       cell  0 (0,4) VikingOS:", report);
            Assert.Contains("quick1     cell 23 (7,6) VikingOS:", report);
            Assert.DoesNotContain("PASS", report);
        }

        [Fact]
        public void UnpackWaitsForRoomInTheBagThenEmptiesTheRowsAndTheRowsComeBack()
        {
            ItemDrop.ItemData helmet = Spawned("HelmetLeather");
            Equip(helmet);
            Assert.Same(helmet, At("helm"));
            int free = ArmsEngine.BagFreeCells(Inv, ArmsEngine.PlayerBox);
            _game.Run("spawn Stone " + free * 50);
            try
            {
                // A full bag takes nothing more, though the rows below it have empty cells.
                Assert.Contains("Spawned 1 Bow (1 on the ground, the inventory is full)", _game.Run("spawn Bow"));
                Assert.Matches(@"Hall of Arms is now Off, but \d+ item\(s\) are still in its rows because the bag is full", _game.Run("vikingos_slots_unpack"));
                Assert.Equal(7, Inv.GetHeight());
                Assert.False(Hud.instance.transform.Find("hudroot/" + QuickBar.BarName).gameObject.activeSelf);   // no rows, no quick bar
                RemoveStones();
                _game.Run("frames 2");
                Assert.Equal(4, Inv.GetHeight());
                Assert.True(helmet.m_gridPos.y < 4 && Me.IsItemEquiped(helmet));
                Assert.Contains("Hall of Arms: setting Off", _game.Run("vikingos_slotstest"));
            }
            finally
            {
                RemoveStones();
                ConfigManager.hallOfArmsEngine.Value = ArmsEngineMode.Auto;
                _game.Run("frames 2");
            }
            Assert.Equal(7, Inv.GetHeight());
            Assert.Same(helmet, At("helm"));
        }

        private void RemoveStones()
        {
            foreach (ItemDrop.ItemData stone in Inv.GetAllItems().Where(i => i.m_dropPrefab?.name == "Stone").ToList()) Inv.RemoveItem(stone);
        }

        [Fact]
        public void GearPutInItsCellIsWornTheRowsRefuseWhatDoesNotFitAndWishboneAndDemisterGoHome()
        {
            ItemDrop.ItemData wishbone = Spawned("Wishbone"), demister = Spawned("Demister"), legs = Spawned("ArmorLeatherLegs"), wood = Spawned("Resin");
            Equip(wishbone);
            Equip(demister);
            Assert.Same(wishbone, At("wishbone"));
            Assert.Same(demister, At("demister"));
            Assert.Contains("Wishbone (worn) | Demister (worn)", _game.Run("inv"));
            Assert.True(Me.IsItemEquiped(wishbone) && Me.IsItemEquiped(demister));

            try
            {
                // Equip by cell: the legs put down in the Legs cell are worn.
                Click(legs.m_gridPos);
                Click(Cell("legs"));
                Assert.Same(legs, At("legs"));
                Assert.True(Me.IsItemEquiped(legs));

                // Resin is refused by the Chest cell and stays in the bag.
                Vector2i from = wood.m_gridPos;
                Click(from);
                Click(Cell("chest"));
                Assert.Equal("Center: Resin does not go in Chest", MessageHud.s_recent.Last());
                Assert.Equal(from, wood.m_gridPos);
                Click(from);   // put back

                // Taken out of its cell into the bag, the legs come off.
                Vector2i bag = FreeBagCell();
                Click(Cell("legs"));
                Click(bag);
                Assert.Equal(bag, legs.m_gridPos);
                Assert.False(Me.IsItemEquiped(legs));

                // A right click wears the legs from the bag, into their cell, and takes them off again.
                Click(bag, "right");
                Assert.Same(legs, At("legs"));
                Assert.True(Me.IsItemEquiped(legs));
                Click(Cell("legs"), "right");
                Assert.False(Me.IsItemEquiped(legs));
                Assert.True(legs.m_gridPos.y < 4);
            }
            finally { _game.CloseInventory(); }
        }

        [Fact]
        public void ABagResizeMovesTheRowsWithItAndNothingOutsideTheGridIsDropped()
        {
            ItemDrop.ItemData helmet = Spawned("HelmetLeather"), resin = Spawned("Resin");
            Equip(helmet);
            Click(resin.m_gridPos);
            Click(FreeBagCell());   // the bag's last row, when it has room
            int items = Inv.NrOfItems();
            try
            {
                _game.Run("bagsize 3");
                Assert.Equal(6, Inv.GetHeight());
                Assert.Equal(new Vector2i(0, 3), helmet.m_gridPos);
                Assert.True(Me.IsItemEquiped(helmet));
                Assert.True(resin.m_gridPos.y < 3);
                Assert.True(Me.TryGetUniqueKeyValue("invrows", out string rows) && rows == "3");

                // An item left outside the grid (a save from a bigger inventory) goes to the bag instead of the ground.
                resin.m_gridPos = new Vector2i(2, 15);
                _game.Run("bagsize 3");
                Assert.True(resin.m_gridPos.y < 3);
                Assert.Equal(items, Inv.NrOfItems());
            }
            finally { _game.CloseInventory(); _game.Run("bagsize 4"); }
            Assert.Equal(7, Inv.GetHeight());
            Assert.Same(helmet, At("helm"));
        }

        [Fact]
        public void POpensTheHallAndItsRuneStonesOpenJournalSkillsStatsWardrobeAndLoadouts()
        {
            ItemDrop.ItemData helmet = Spawned("HelmetLeather"), cape = Spawned("CapeDeerHide");
            Equip(helmet);
            Equip(cape);
            _game.Run("key P");
            Assert.True(HallOfArmsWindow.Open);
            Transform hall = HallOfArmsWindow.CanvasTransform.Find("Hall of Arms/Hall of Arms - UO Body");
            foreach (string socket in new[] { "Helm", "Chest", "Legs", "Cape", "Utility", "Trinket", "Wishbone", "Demister", "Quick 1", "Quick 2", "Quick 3" })
                Assert.NotNull(hall.Find("Socket " + socket));
            Assert.Equal("Tester", hall.Find("Plaque/VikingOS plaque name").GetComponent<TextMeshProUGUI>().text);
            Assert.NotNull(hall.Find("Figure/VikingOS doorway mask/VikingOS preview").GetComponent<RawImage>().texture);
            Assert.Contains("Armour <b>", hall.Find("Stats").GetComponent<TextMeshProUGUI>().text.Replace("  ", " "));
            Assert.Equal("HelmetLeather", hall.Find("Socket Helm/VikingOS icon").GetComponent<Image>().sprite.name);

            _game.Run("click Journal");
            Assert.Equal("Center: No quest journal here (IxtaLixOnline's quests are not running)", MessageHud.s_recent.Last());
            _game.Run("click Skills");
            Assert.True(InventoryGui.instance.m_skillsDialog.gameObject.activeSelf);
            InventoryGui.instance.m_skillsDialog.gameObject.SetActive(false);
            _game.Run("click Stats");
            Assert.Contains("Carry  <b>", Page(hall));
            Assert.Contains("WHAT YOU WEAR GIVES", Page(hall));

            // Wardrobe: the helm hidden draws no helmet while it is still worn; a clear shows it again.
            _game.Run("click Wardrobe");
            Assert.Contains("WARDROBE", Page(hall));
            Assert.Contains("no control \"Take the look\"", _game.Run("click Take the look"));   // nothing carried
            _game.Run("click Hide");
            Assert.Equal(0, Me.m_visEquipment.m_currentHelmetItemHash);
            Assert.True(Me.IsItemEquiped(helmet));
            _game.Run("frames 1");
            Assert.Contains("hidden", Page(hall));
            _game.Run("click Clear");
            Assert.Equal("HelmetLeather".GetStableHashCode(), Me.m_visEquipment.m_currentHelmetItemHash);
            _game.Run("click Hide #2");   // the cape's row, the second with a Hide
            Assert.Equal(0, Me.m_visEquipment.m_currentShoulderItemHash);
            _game.Run("click Clear #4");
            Assert.Equal("CapeDeerHide".GetStableHashCode(), Me.m_visEquipment.m_currentShoulderItemHash);

            // Loadouts: keep what is worn as Raid and as Hunt (the second row); for each, take it off, wear it again, clear it.
            _game.Run("click Loadouts");
            Assert.DoesNotContain("WARDROBE", Page(hall));
            _game.Run("click Keep");
            Assert.Matches(@"TopLeft: Raid: kept \d+ item\(s\)", MessageHud.s_recent.Last());
            _game.Run("click Keep #2");
            Assert.Matches(@"TopLeft: Hunt: kept \d+ item\(s\)", MessageHud.s_recent.Last());
            foreach ((string name, string nth) in new[] { ("Raid", ""), ("Hunt", " #2") })
            {
                _game.Run("click Socket Helm");
                _game.Run("click Socket Cape");
                Assert.False(Me.IsItemEquiped(helmet) || Me.IsItemEquiped(cape));
                _game.Run("frames 2");
                Assert.True(helmet.m_gridPos.y < 4 && cape.m_gridPos.y < 4);
                _game.Run("click Wear" + nth);
                _game.Run("frames 2");
                Assert.Matches("TopLeft: " + name + @": \d+ item\(s\) put on", MessageHud.s_recent.Last());
                Assert.True(Me.IsItemEquiped(At("helm")) && Me.IsItemEquiped(At("cape")));
                _game.Run("click Clear" + nth);
                _game.Run("frames 1");
                Assert.Contains(name + "\nempty", Page(hall));
                _game.Run("click Wear" + nth);
                Assert.Equal("Center: " + name + " is empty", MessageHud.s_recent.Last());
            }

            _game.Run("key Escape");
            Assert.False(HallOfArmsWindow.Open);
            Assert.False(Menu.IsVisible());   // the Esc that closed the hall does not open the game menu

            // Beside the open inventory: a carried cape gives the Cape slot its look.
            try
            {
                Click(cape.m_gridPos);
                hall = InventoryGui.instance.m_inventoryRoot.Find("Hall of Arms/Hall of Arms - UO Body");
                Assert.Equal("CapeDeerHide", hall.Find("Socket Cape/VikingOS cell").GetComponentInChildren<InventoryElement>().m_icon.sprite.name);
                _game.Run("click Wardrobe");
                _game.Run("click Take the look");
                Assert.Equal("CapeDeerHide", Wardrobe.Get("cape"));
                Assert.Contains("Deer hide cape", Page(hall));
                Wardrobe.Set("cape", null);
            }
            finally { _game.CloseInventory(); }
        }

        private static string Page(Transform hall) => string.Join("\n", hall.Find("VikingOS page host").GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text));

        [Fact]
        public void AltXUsesTheQuickSlotItemAndTheQuickBarShowsIt()
        {
            ItemDrop.ItemData mead = Spawned("MeadHealthMinor");
            _game.Run("spawn MeadHealthMinor 2");
            Click(mead.m_gridPos);
            Click(Cell("quick2"));
            _game.CloseInventory();
            Assert.Same(mead, At("quick2"));
            Transform bar = Hud.instance.transform.Find("hudroot/" + QuickBar.BarName);
            Assert.Equal("3", bar.Find("Cell1/Amount").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("Alt+X", bar.Find("Cell1/Key").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("MeadHealthMinor", bar.Find("Cell1/Icon").GetComponent<Image>().sprite.name);
            Assert.Equal("Alt+Z", bar.Find("Cell0/Key").GetComponent<TextMeshProUGUI>().text);
            Assert.False(bar.Find("Cell0/Icon").GetComponent<Image>().enabled);

            _game.Run("key X alt");
            Assert.Equal(2, mead.m_stack);
            Assert.Equal("2", bar.Find("Cell1/Amount").GetComponent<TextMeshProUGUI>().text);
            Assert.Contains(Hud.instance.m_statusEffectListRoot.GetComponentsInChildren<TMP_Text>(), t => t.text == "Minor healing");   // the mead's effect
            Me.GetSEMan().RemoveStatusEffect("Minor healing".GetStableHashCode());
            _game.Run("key X");   // without Alt: nothing
            Assert.Equal(2, mead.m_stack);
            Inv.RemoveItem(mead);
        }

        [Fact]
        public void VikingSlotsRefusesABuiltInKeyABadKeyAndAnEmptyItemList()
        {
            Assert.False(VikingSlots.RegisterSlot("TorchMod", "helm", "Helm", new[] { "Torch" }, "gear", "Head", null));
            Assert.False(VikingSlots.RegisterSlot("TorchMod", "a=b", "Bad", new[] { "Torch" }, "holder", null, null));
            Assert.False(VikingSlots.RegisterSlot("TorchMod", "torchmod.none", "None", new string[0], "holder", null, null));
        }

        // ---- games of their own: other mods installed, AzuEPI installed and then removed ----

        [Fact]
        public void OtherModsEquipmentBecomesSlotsAndTheirOwnSettingsGateThem()
        {
            string root = Directory.CreateTempSubdirectory("vikingos-hoa-mods-").FullName;
            try
            {
                // Each mod wears its item in its own slot: all four slots and the game's utility slot are filled at once.
                string mods = "jewelcrafting,backpacks,bowsbeforehoes";
                string[] items = { "JC_Necklace_Red", "JC_Ring_Purple", "CapeIronBackpack", "BBH_Quiver_Leather", "BeltStrength" };
                string output = HostGame(root, mods, new[] { "vikingos_slotstest" }.Concat(items.Select(i => "spawn " + i))
                    .Concat(items.Select(i => "equip " + i)).Concat(new[] { "frames 5", "inv", "vikingos_slotstest" }).ToArray());
                Assert.Contains("jc.neck    cell  8 (0,5) Jewelcrafting: empty", output);
                Assert.Contains("bbh.quiver cell 11 (3,5) BowsBeforeHoes: empty", output);
                Assert.Contains("row 5: JC_Necklace_Red (worn) | JC_Ring_Purple (worn) | CapeIronBackpack (worn) | BBH_Quiver_Leather (worn) | .", output);
                Assert.Contains("worn: shoulder CapeIronBackpack, utility BeltStrength", output);
                Assert.Contains("jc.finger  cell  9 (1,5) Jewelcrafting: Ring of the purple gem (worn)", output);

                // The ring's own slot switched off in Jewelcrafting's settings: the ring is worn as a utility item.
                File.WriteAllText(Path.Combine(root, "BepInEx", "config", "org.bepinex.plugins.jewelcrafting.cfg"), "[7 - Other]\nRing Slot = Off\n");
                output = HostGame(root, mods, "vikingos_slotstest", "equip JC_Ring_Purple", "frames 5", "inv");
                Assert.Contains("jc.finger  cell  9 (1,5) [unavailable] Jewelcrafting: empty", output);
                Assert.Contains("row 4: . | . | . | . | JC_Ring_Purple (worn) |", output);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void AnotherModRegistersASlotThroughVikingSlotsAndHearsWhatIsPutInIt()
        {
            string root = Directory.CreateTempSubdirectory("vikingos-hoa-api-").FullName;
            try
            {
                // The example caller registers a torch slot once VikingSlots is ready and logs GetItemPrefab on each change;
                // the torch, taken in hand from the bag, goes home to that slot.
                string output = HostGame(root, "slotsexample", "vikingos_slotstest", "spawn Torch", "cell 0 0 right", "vikingos_slotstest status");
                Assert.Contains("example.torch cell  8 (0,5) SlotsExample: empty", output);
                Assert.Contains("[Info   :SlotsExample] example.torch holds Torch", output);
                Assert.Contains("example.torch cell  8 (0,5) SlotsExample: Torch", output);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void ASaveFromAzuEpiIsLeftAloneWhileItRunsAndMovedIntoTheSlotsOnceItIsGone()
        {
            string root = Directory.CreateTempSubdirectory("vikingos-hoa-azu-").FullName;
            try
            {
                // AzuEPI's rows: helmet (key 0), wood on the legs key, mead on quick:0 (key 8).
                File.WriteAllText(Path.Combine(root, "character.json"), @"{ ""name"": ""Tester"", ""width"": 8, ""height"": 7,
  ""items"": [ { ""prefab"": ""HelmetLeather"", ""x"": 0, ""y"": 4, ""equipped"": true }, { ""prefab"": ""Wood"", ""stack"": 30, ""x"": 2, ""y"": 4 },
             { ""prefab"": ""MeadHealthMinor"", ""stack"": 4, ""x"": 0, ""y"": 5 } ],
  ""customData"": { ""AzuEPI.SlotLayout"": ""4\n$azu_epi_helmet\n$azu_epi_chest\n$azu_epi_legs\n$azu_epi_shoulder\n$azu_epi_utility\n$item_wishbone\n$item_demister\n$azu_epi_trinket\nquick:0\nquick:1\nquick:2"" } }");
                string with = HostGame(root, "azuepi", "vikingos_slotstest", "inv");
                Assert.Contains("AzuEPI installed (VikingOS only skins it), wanted False.", with);
                Assert.Contains("Not applied to a player right now.", with);
                Assert.Contains("row 5: MeadHealthMinor x4 |", with);

                string without = HostGame(root, null, "inv");
                Assert.Contains("Hall of Arms, from AzuEPI: Minor healing mead: quick slot 1", without);
                Assert.Contains("Hall of Arms: moved 3 item(s) from AzuEPI's rows into Hall of Arms.", without);
                Assert.Contains("row 0: Wood x30 |", without);
                Assert.Contains("row 4: HelmetLeather (worn) |", without);
                Assert.Contains("row 6: . | . | . | . | . | . | . | MeadHealthMinor x4", without);
                Assert.DoesNotContain("from AzuEPI", HostGame(root, null, "inv"));   // once only
            }
            finally { Directory.Delete(root, true); }
        }

        // A game in a process of its own: the lines typed in, then it quits; returns all it printed.
        private static string HostGame(string root, string mods, params string[] lines) =>
            HostProcess.Run(root, mods != null ? new[] { "--name", "Tester", "--mods", mods } : new[] { "--name", "Tester" }, lines);
    }
}
