using System;
using Xunit;

namespace ComicDesk.Tests {
    public class StoryTests {
        [Fact]
        public void Cafe_second_visit_plays_follow_up() {
            ComicStory cafe = ComicStories.Find("cafe");
            Assert.Equal("hao", cafe.Second);
            Assert.NotSame(cafe.Beats(true, false), cafe.Beats(true, true));
        }
    }
}
