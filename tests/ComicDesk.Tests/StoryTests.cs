/*
 * Checks the comic story table. The Beat helper must fill each ComicFrame field from its argument
 * position, and ComicStory.Beats must pick the child or adult version and the follow-up version
 * for a return visit. Every story's cast sheets and every art sheet must be embedded in the
 * assembly that holds ComicStory. The art test reads the PNG header bytes directly, so no image
 * library is involved.
 */
using System;
using System.IO;
using Xunit;

namespace ComicDesk.Tests {
    public class StoryTests {
        [Fact]
        public void Beat_puts_each_argument_in_its_place_in_the_frame() {
            // Rain, child, second beat: Beat(2.5, "duck", "reach", "hero", text, "rain", "shelter", "idle", null, true).
            ComicFrame wait = ComicStories.Find("rain").Beats(true, false)[1];
            Assert.Equal(2.5, wait.Seconds);
            Assert.Equal("duck", wait.Hero);
            Assert.Equal("reach", wait.Guest);
            Assert.Equal("hero", wait.Speaker);
            Assert.Equal("还淋着呢，拉我靠近一点！", wait.Text);
            Assert.Equal("rain", wait.HeroProp);
            Assert.Equal("shelter", wait.GuestProp);
            Assert.Equal("idle", wait.Second);
            Assert.Null(wait.SecondProp);
            Assert.True(wait.WaitForApproach);
            // Cafe, child, first beat: the second figure's pose and prop come after the guest's prop.
            ComicFrame cafe = ComicStories.Find("cafe").Beats(true, false)[0];
            // With two props passed, Second and SecondProp take the slots after GuestProp, which
            // here is null.
            Assert.Equal("sip", cafe.Second);
            Assert.Equal("cup", cafe.SecondProp);
            Assert.Null(cafe.GuestProp);
            Assert.False(cafe.WaitForApproach);
            // Omitted arguments: no props, the second figure idle, no waiting.
            ComicFrame plain = ComicStories.Find("rain").Beats(false, false)[2];
            Assert.Equal("别动，耳朵上还有一滴。", plain.Text);
            Assert.Null(plain.HeroProp);
            Assert.Null(plain.GuestProp);
            Assert.Equal("idle", plain.Second);
            Assert.False(plain.WaitForApproach);
        }

        [Fact]
        public void Beats_are_chosen_by_age_and_the_cafe_follow_up_by_visit() {
            ComicStory rain = ComicStories.Find("rain");
            // The child version is the one whose hero waits to be dragged under the umbrella.
            Assert.Contains(rain.Beats(true, false), frame => frame.WaitForApproach);
            Assert.DoesNotContain(rain.Beats(false, false), frame => frame.WaitForApproach);
            // A story without a follow-up tells the same version again.
            Assert.Same(rain.Beats(true, false), rain.Beats(true, true));
            ComicStory cafe = ComicStories.Find("cafe");
            Assert.Equal("liyu", cafe.Guest);
            Assert.Equal("hao", cafe.Second);
            // Beats(child, followUp): the three cafe combinations checked here each open with a
            // different first line.
            Assert.Equal("上次讲到你被围巾裹住了！", cafe.Beats(true, true)[0].Text);
            Assert.Equal("上次欠我们一句话。", cafe.Beats(false, true)[0].Text);
            Assert.Equal("那天我一睁眼，他就在床边。", cafe.Beats(false, false)[0].Text);
        }

        [Fact]
        public void Every_story_can_be_staged() {
            // The exact count fails as soon as a story is added or dropped without this test
            // changing.
            Assert.Equal(10, ComicStories.All.Length);
            string[] resources = typeof(ComicStory).Assembly.GetManifestResourceNames();
            foreach (ComicStory story in ComicStories.All) {
                // Stories without a second figure need only the guest's sheets; each actor needs
                // both a child and an adult cast sheet.
                foreach (string actor in story.Second == null ? new[] { story.Guest } : new[] { story.Guest, story.Second }) {
                    Assert.Contains("cast-child-" + actor + ".png", resources);
                    Assert.Contains("cast-adult-" + actor + ".png", resources);
                }
                foreach (bool child in new[] { true, false }) {
                    // Follow-up beats are checked; for a story without one they are the
                    // first-visit beats.
                    foreach (ComicFrame frame in story.Beats(child, true)) {
                        Assert.True(frame.Seconds > 0, story.Id);
                        Assert.Contains(frame.Speaker, new[] { null, "hero", "primary", "secondary" });
                        // A secondary speaker is allowed only when the story has a second figure.
                        if (frame.Speaker == "secondary") Assert.NotNull(story.Second);
                    }
                }
            }
        }

        /// <summary>PetArt throws on a missing sheet or an age sheet of the wrong size.</summary>
        [Theory]
        [InlineData("poses.png", 960, 2560)]
        [InlineData("age-to-adult.png", 2120, 3360)]
        [InlineData("age-to-child.png", 2120, 4368)]
        [InlineData("cast-child-hero.png", 320, 320)]
        [InlineData("cast-adult-hero.png", 320, 320)]
        public void Art_sheets_have_the_sizes_PetArt_reads(string name, int width, int height) {
            // Resources are looked up by bare file name, so the manifest names must match these
            // names exactly.
            using (Stream data = typeof(ComicStory).Assembly.GetManifestResourceStream(name)) {
                Assert.NotNull(data);
                byte[] header = new byte[24];
                // Twenty-four bytes reach the end of the width and height fields in a PNG header.
                Assert.Equal(24, data.Read(header, 0, 24));
                // PNG stores the width as a big-endian 32-bit integer at offset 16 and the height
                // at offset 20, so the bytes are combined most significant first.
                Assert.Equal(width, header[16] << 24 | header[17] << 16 | header[18] << 8 | header[19]);
                Assert.Equal(height, header[20] << 24 | header[21] << 16 | header[22] << 8 | header[23]);
            }
        }
    }
}
