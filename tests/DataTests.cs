/*
 * Checks how label data moves between peers and storage. A name set on a chest another peer owns
 * goes through the owner, and the owner filters what a caller sends. The stored byte record reads
 * back under each version, and the last tests pin text and icon cleaning and the packed face and
 * colour value.
 */
using System;
using ChestTag.Example;
using Xunit;

namespace ChestTag.Tests
{
    public class DataTests : PluginTest
    {
        [Fact]
        public void AnEditOnAChestAnotherPeerOwnsIsWrittenByTheOwner()
        {
            Container chest = LookAt();
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            // Peer 2 owns the chest while this process plays peer 1; InvokeRPC runs the handler as
            // peer 2 with peer 1 as sender.
            zdo.SetOwner(2);
            Name("Ore");
            Assert.Equal(2, zdo.GetOwner());
            Assert.Equal("Ore", Tag(chest).Text);
            Host.Frame();
            Assert.Equal("Ore", Label(chest).text);

            // With no owner (0), the local peer takes the chest before writing and ends as owner
            // 1.
            zdo.SetOwner(0);
            Name("Iron");
            Assert.Equal(1, zdo.GetOwner());
            Assert.Equal("Iron", Tag(chest).Text);
        }

        [Fact]
        public void TheOwnerChecksTheSenderAndCleansWhatItIsSent()
        {
            Container chest = LookAt(setup: c => c.m_private = true);
            ZNetView nview = chest.GetComponent<ZNetView>();
            // Its creator names it while another peer holds it.
            nview.GetZDO().SetOwner(2);
            Name("Ore");
            Assert.Equal("Ore", Tag(chest).Text);
            // A call from peer 7 on the still private chest is expected to change nothing.
            ZNetView.LocalPeerID = 7;
            nview.InvokeRPC("ChestTag_Set", "Mine now", 1, "");
            Assert.Equal("Ore", Tag(chest).Text);

            chest.m_private = false;
            // 3 | (4 << 8) is 1027: the low byte 3 is RightSide and the next byte is colour 4. The
            // brackets are stripped and the text is cut to 32 characters; the icon Dragon is
            // cleared, while Stone is kept in the next call.
            nview.InvokeRPC("ChestTag_Set", "<Ore> and a name far longer than the owner allows", 3 | (4 << 8), "Dragon");
            Assert.Equal("Ore and a name far longer than t", Tag(chest).Text);
            Assert.Equal("", Tag(chest).Icon);
            Assert.Equal(LabelFace.RightSide, Tag(chest).Face);
            Assert.Equal(4, Tag(chest).Color);
            nview.InvokeRPC("ChestTag_Set", "Ore", 1, "Stone");
            Assert.Equal("Stone", Tag(chest).Icon);
        }

        private static byte[] Package(params object[] fields)
        {
            ZPackage pkg = new ZPackage();
            foreach (object f in fields)
                if (f is string s) pkg.Write(s); else pkg.Write(Convert.ToByte(f));
            return pkg.GetArray();
        }

        private static TagData Read(byte[] raw)
        {
            ZDO zdo = new ZDO();
            zdo.Set("ChestTag.v1", raw);
            return ChestData.Read(zdo);
        }

        [Fact]
        public void AChestWithOldDataShowsItsLabel()
        {
            Container chest = LookAt();
            chest.GetComponent<ZNetView>().GetZDO().Set("ChestTag.v1", Package(1, "Ore"));
            Host.Frame();
            Assert.Equal("Ore", Label(chest).text);
        }

        [Fact]
        public void EveryStoredVersionReadsWithDefaultsForWhatItLacks()
        {
            // The first byte is the version, and each later version adds fields; a field the
            // version lacks reads as Front, colour 0 or no icon.
            Assert.Equal(("Ore", LabelFace.Front, 0, ""), Fields(Read(Package(1, "Ore"))));
            Assert.Equal(("Ore", LabelFace.RightSide, 0, ""), Fields(Read(Package(2, "Ore", 3))));
            Assert.Equal(("Ore", LabelFace.LeftSide, 4, ""), Fields(Read(Package(3, "Ore", 2, 4, 0))));
            Assert.Equal(("Ore", LabelFace.LeftSide, 4, "Wood"), Fields(Read(Package(4, "Ore", 2, 4, 0, "Wood"))));
            Assert.Equal(("Ore", LabelFace.Front, 0, ""), Fields(Read(Package(4, "Ore", 9, 200, 0, "<b>"))));
            // Version 0 or 5, a version 4 record cut short, or a string whose length prefix 9 runs
            // past the end each reads as an empty tag.
            foreach (byte[] bad in new[] { Package(0, "Ore"), Package(5, "Ore", 2, 4, 0, "Wood"), Package(4, "Ore", 2), new byte[] { 4, 9 } })
                Assert.Equal(("", LabelFace.Front, 0, ""), Fields(Read(bad)));
        }

        private static (string, LabelFace, int, string) Fields(TagData d) { return (d.Text, d.Face, d.Color, d.Icon); }

        [Fact]
        public void TextIconsAndPackedValuesKeepToTheirRules()
        {
            // Brackets, tabs and line breaks go and the ends are trimmed before the cut, so ab
            // cdef keeps its inner spaces as ab followed by two spaces.
            Assert.Equal("abc", ChestData.Sanitize("  a<b>\tc\r\n  ", 32));
            Assert.Equal("abcd", ChestData.Sanitize("   abcdef", 4));
            Assert.Equal("ab  ", ChestData.Sanitize("ab   cdef", 4));
            Assert.Equal("", ChestData.Sanitize(null, 4));
            Assert.Equal("Wood_2-x", ChestData.SanitizeIcon("Wood_2-x"));
            foreach (string bad in new[] { "Wood Pile", "<b>", new string('a', 65), null })
                Assert.Equal("", ChestData.SanitizeIcon(bad));

            TagData tag = TagData.Unpack("Ore", new TagData { Face = LabelFace.RightSide, Color = 3 }.Pack(), null);
            Assert.Equal(("Ore", LabelFace.RightSide, 3, ""), Fields(tag));
            // Face 7 and colour 12 read as Front and 0, and face 0 steps to Front.
            Assert.Equal(("Ore", LabelFace.Front, 0, ""), Fields(TagData.Unpack("Ore", 7 | (12 << 8), "")));
            Assert.Equal(LabelFace.Front, ChestPatches.NextFace((LabelFace)0));
        }
    }
}
