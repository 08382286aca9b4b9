/*
 * Checks that NormalizeInnerClassName turns every plus sign into a dot and leaves a name without
 * one unchanged.
 */
using BooUpdater;
using Xunit;

namespace Tests {
    public class BooUpdaterTests {
        [Fact]
        public void NormalizeInnerClassNameReplacesEveryPlus() {
            Assert.Equal("Game.Level.Map", "Game+Level+Map".NormalizeInnerClassName());
            Assert.Equal("Plain", "Plain".NormalizeInnerClassName());
        }
    }
}
