/*
 * Drives the hotkeys frame by frame through Host. LeftAlt with E names a chest, LeftAlt with Q
 * turns the label round it, and LeftAlt with the wheel changes its colour. G sets or clears an
 * icon from the hovered inventory slot.
 */
using ChestTag.Example;
using UnityEngine;
using Xunit;

namespace ChestTag.Tests
{
    public class HotkeyTests : PluginTest
    {
        [Fact]
        public void NamingCleansTheTextAndShowsIt()
        {
            Container chest = LookAt();
            Host.Frame(KeyCode.LeftAlt, KeyCode.E);
            Assert.Equal("Chest label", TextInput.instance.m_topic);
            Assert.Equal(32, TextInput.instance.m_charLimit);
            // Submit first cuts the raw input to 32 characters, ending at Silver a; cleaning then
            // drops the brackets, tab and line break, leaving 23.
            TextInput.instance.Submit("  <b>Ore</b>\tand\r\nGems, Silver and more than fits  ");
            Host.Frame();

            Assert.Equal("bOre/bandGems, Silver a", Tag(chest).Text);
            Assert.Equal("bOre/bandGems, Silver a", Label(chest).text);
            Assert.True(Label(chest).gameObject.activeSelf);
        }

        [Fact]
        public void ANewLabelTakesTheLastColourAndARenameKeepsItsOwn()
        {
            Container chest = LookAt();
            // The new label takes LastColor Teal, stored as 6, and the rename under Red keeps 6.
            ChestTagPlugin.LastColor.Value = "Teal";
            Name("Ore");
            ChestTagPlugin.LastColor.Value = "Red";
            Host.Frame(KeyCode.LeftAlt, KeyCode.E);
            Assert.Equal("Ore", TextInput.instance.m_text);
            TextInput.instance.Submit("Iron");
            Assert.Equal("Iron", Tag(chest).Text);
            Assert.Equal(6, Tag(chest).Color);
        }

        [Fact]
        public void TheFaceKeyCyclesTheLabelRoundTheChest()
        {
            Container chest = LookAt();
            // Before the chest is named, Q only tells the player, and revision 0 shows nothing was
            // written.
            Host.Frame(KeyCode.LeftAlt, KeyCode.Q);
            Assert.Equal("Name the chest first (LeftAlt+E)", Told());
            Assert.Equal(0u, chest.GetComponent<ZNetView>().GetZDO().DataRevision);

            Name("Ore");
            // Positions are compared as Vector3 strings with two decimals; the cycle runs Front,
            // left side, right side, then Front again.
            Assert.Equal(new Vector3(0f, 0.35f, 0.36f).ToString(), Label(chest).transform.localPosition.ToString());
            foreach (string[] step in new[] { new[] { "L Side", "(0.61, 0.35, 0.00)" }, new[] { "R Side", "(-0.61, 0.35, 0.00)" },
                new[] { "Front", "(0.00, 0.35, 0.36)" } })
            {
                Host.Frame(KeyCode.LeftAlt, KeyCode.Q);
                Assert.Equal("Label face: " + step[0], Told());
                Assert.Equal(step[1], Label(chest).transform.localPosition.ToString());
            }
        }

        [Fact]
        public void TheWheelStepsThroughThePaletteAndHoldsTheZoom()
        {
            Container chest = LookAt();
            Name("Ore");
            Input.mouseScrollDelta = new Vector2(0f, 1f);
            // With LeftAlt held, a wheel step changes the colour and the wheel then reads 0, so
            // the camera does not zoom.
            Host.Frame(KeyCode.LeftAlt);
            Assert.Equal("Label color: Cream", Told());
            Assert.Equal(0f, ZInput.GetMouseScrollWheel());
            Input.mouseScrollDelta = new Vector2(0f, -1f);
            Host.Frame(KeyCode.LeftAlt);
            Host.Frame(KeyCode.LeftAlt);
            Assert.Equal("Label color: Pink", Told());
            Assert.Equal("Pink", ChestTagPlugin.LastColor.Value);
            Assert.Equal(Palette.Get(9), Label(chest).color);

            Host.Frame();
            // Without LeftAlt, or with UseMouseWheel off, the wheel reaches the camera and the
            // colour stays 9.
            Assert.Equal(-1f, ZInput.GetMouseScrollWheel());
            ChestTagPlugin.UseMouseWheel.Value = false;
            Host.Frame(KeyCode.LeftAlt);
            Assert.Equal(-1f, ZInput.GetMouseScrollWheel());
            Assert.Equal(9, Tag(chest).Color);
        }

        [Fact]
        public void TheIconKeyUsesTheHoveredItem()
        {
            Container chest = LookAt();
            // The messages show m_items[1] as Stone and the player's slot 0,0 as Wood; pressing G
            // on the icon already set clears it.
            chest.GetInventory().AddItem(Host.Stack(ObjectDB.instance.m_items[1]), 0, 0);
            chest.Interact(Host.Player, false, false);

            Host.Hover("ContainerGrid", 0, 0);
            Host.Frame(KeyCode.G);
            Assert.Equal("Chest icon: Stone", Told());
            Host.Hover("PlayerGrid", 0, 0);
            Host.Frame(KeyCode.G);
            Assert.Equal("Chest icon: Wood", Told());
            Assert.Equal("Wood", Tag(chest).Icon);
            Assert.Equal("Wood", Icon(chest).sprite.name);
            Host.Frame(KeyCode.G);
            Assert.Equal("Chest icon removed", Told());
            Assert.Equal("", Tag(chest).Icon);
        }

        [Fact]
        public void TheIconKeyIsIgnoredOverNothingWhileTypingOrWithoutAccess()
        {
            Container chest = LookAt();
            chest.Interact(Host.Player, false, false);
            // None of these G presses may act: an empty slot, chat focus, the open text box, then
            // a private chest of player 9.
            Host.Hover("PlayerGrid", 5, 0);
            Host.Frame(KeyCode.G);
            Host.Hover("PlayerGrid", 0, 0);
            Chat.instance.m_focused = true;
            Host.Frame(KeyCode.G);
            Chat.instance.m_focused = false;
            TextInput.instance.RequestText(new LabelReceiver(chest, chest.GetComponent<ChestLabel>()), "Chest label", 32);
            Host.Frame(KeyCode.G);
            TextInput.instance.Submit("");
            chest.m_private = true;
            chest.GetComponent<Piece>().m_creator = 9;
            Host.Frame(KeyCode.G);

            Assert.Empty(Host.Player.m_messages);
            Assert.Equal("", Tag(chest).Icon);
        }

        [Fact]
        public void TheModifierAndIconKeyRemoveTheIcon()
        {
            Container chest = LookAt();
            ChestData.Write(chest.GetComponent<ZNetView>().GetZDO(), TagData.Unpack("", 1, "Wood"));
            // LeftAlt with G clears the icon even with the inventory shut, and with it open the
            // press still removes rather than picks.
            Host.Frame(KeyCode.LeftAlt, KeyCode.G);
            Assert.Equal("Chest icon removed", Told());
            Host.Frame(KeyCode.LeftAlt, KeyCode.G);
            Assert.Equal("This chest has no icon", Told());

            ChestData.Write(chest.GetComponent<ZNetView>().GetZDO(), TagData.Unpack("", 1, "Wood"));
            chest.Interact(Host.Player, false, false);
            Host.Frame(KeyCode.LeftAlt, KeyCode.G);
            Assert.Equal("Chest icon removed", Told());
            Assert.Equal("", Tag(chest).Icon);
        }
    }
}
