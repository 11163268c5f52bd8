/*
 * Checks which containers take a label, that a chest the player may not open refuses every hotkey,
 * and how a label changes opening and the hover text. Each test gets its chest from LookAt,
 * sometimes with a setup action for the container.
 */
using System;
using ChestTag.Example;
using UnityEngine;
using Xunit;

namespace ChestTag.Tests
{
    public class ChestTests : PluginTest
    {
        // Whether the container got a label and answers the ChestTag_Set call.
        private bool Labelled(Container chest)
        {
            // InvokeRPC returns silently when no handler is registered under this name, so on an
            // unlabelled container the text cannot become Ore; the assert ties the label component
            // to the call taking effect.
            chest.GetComponent<ZNetView>().InvokeRPC("ChestTag_Set", "Ore", 0, "");
            Assert.Equal(chest.GetComponent<ChestLabel>() != null, Tag(chest).Text == "Ore");
            return chest.GetComponent<ChestLabel>() != null;
        }

        [Fact]
        public void KnownTypesAndTypesABuildTableHoldsAreLabelled()
        {
            // The three game chests are expected to take a label, and mod_chest_big is not.
            Assert.True(Labelled(LookAt("piece_chest_wood")));
            Assert.True(Labelled(LookAt("piece_chest_warderobe")));
            Assert.True(Labelled(LookAt("piece_chest_crate")));
            Assert.False(Labelled(LookAt("mod_chest_big")));
        }

        [Theory]
        [InlineData("grave")]
        [InlineData("wagon")]
        [InlineData("ship")]
        [InlineData("no piece")]
        public void OtherContainersAreNotLabelled(string kind)
        {
            Action<Container> setup = c =>
            {
                // Each kind makes the wood chest something other than a placed piece on its own: a
                // grave, a wagon's container, a child of a Ship, or a chest whose Piece is gone.
                if (kind == "grave") c.gameObject.AddComponent<TombStone>();
                if (kind == "wagon") c.m_wagon = new GameObject("cart");
                if (kind == "no piece") UnityEngine.Object.Destroy(c.GetComponent<Piece>());
                if (kind == "ship")
                {
                    GameObject ship = new GameObject("boat");
                    ship.AddComponent<Ship>();
                    c.transform.SetParent(ship.transform, false);
                }
            };
            Assert.False(Labelled(LookAt("piece_chest_wood", setup)));
        }

        [Fact]
        public void WithoutAccessEveryHotkeyIsRefused()
        {
            // The chest is private and built by player 9, while the local player's id is 101, so
            // CheckAccess refuses.
            Container chest = LookAt(setup: c => { c.m_private = true; c.GetComponent<Piece>().m_creator = 9; });
            ChestData.Write(chest.GetComponent<ZNetView>().GetZDO(), TagData.Unpack("Ore", 1, "Wood"));
            // Each Set raises the revision, so an equal revision at the end means no hotkey wrote
            // anything.
            uint revision = chest.GetComponent<ZNetView>().GetZDO().DataRevision;
            Input.mouseScrollDelta = new Vector2(0f, 1f);
            // KeyCode.None leaves only the scroll delta set above, so the wheel is tried as well.
            foreach (KeyCode key in new[] { KeyCode.E, KeyCode.Q, KeyCode.G, KeyCode.None })
            {
                Host.Player.m_messages.Clear();
                Host.Frame(KeyCode.LeftAlt, key);
                Assert.Equal("$msg_cantopen", Told());
            }
            Assert.False(TextInput.IsVisible());
            Assert.Equal(revision, chest.GetComponent<ZNetView>().GetZDO().DataRevision);
        }

        [Fact]
        public void TheModifierKeepsALabelledChestShut()
        {
            Container chest = LookAt();
            // Interact still reports the press as handled, but with LeftAlt held the inventory
            // stays shut.
            Input.SetKey(KeyCode.LeftAlt, true);
            Assert.True(chest.Interact(Host.Player, false, false));
            Assert.False(InventoryGui.IsVisible());
            Input.SetKey(KeyCode.LeftAlt, false);
            Assert.True(chest.Interact(Host.Player, false, false));
            Assert.True(InventoryGui.IsVisible());
        }

        [Fact]
        public void HoverTextShowsTheLabelWithoutKeyHints()
        {
            Container chest = LookAt();
            chest.GetInventory().AddItem(Host.Stack(ObjectDB.instance.m_items[1]), 0, 0);
            // The hover text loses its Open and Stack hint lines, and naming the chest puts the
            // label in place of its name.
            Assert.Equal("Wood chest\n( 1 items )", chest.GetHoverText());
            Name("Ore");
            Assert.Equal("Ore\n( 1 items )", chest.GetHoverText());
        }
    }
}
