/*
 * Pins down the shared contract rules for tags and priorities: how raw text is normalized, which
 * inputs are refused, and what the refusing calls return or throw.
 */
using HashRelay.Contracts;

namespace HashRelay.Tests;

public class ContractRulesTests {
    [Theory]
    [InlineData("  ##Foo ", "foo")]
    [InlineData("#Deploy_Prod-2", "deploy_prod-2")]
    public void TryNormalize_strips_hashes_and_folds_case(string raw, string expected) {
        Assert.True(Tags.TryNormalize(raw, out string tag));
        Assert.Equal(expected, tag);
        Assert.Equal(expected, Tags.Normalize(raw));
    }

    [Theory]
    [InlineData("")]
    [InlineData("#")]
    [InlineData("-ab")]
    [InlineData("#a#b")]
    public void Bad_tags_are_refused(string raw) {
        Assert.False(Tags.TryNormalize(raw, out string tag));
        Assert.Equal("", tag);
        Assert.Throws<ArgumentException>(() => Tags.Normalize(raw));
    }

    [Fact]
    public void Tag_length_is_capped_at_MaxLength() {
        Assert.True(Tags.TryNormalize(new string('a', Tags.MaxLength), out _));
        Assert.False(Tags.TryNormalize(new string('a', Tags.MaxLength + 1), out _));
    }

    [Fact]
    public void NormalizeAll_drops_duplicates_after_normalizing_in_first_seen_order() {
        // Duplicates are found after normalizing, so "#Rust" and "rust" collapse into the first
        // position. A single bad tag makes the whole list throw.
        Assert.Equal(["rust", "go", "ci"], Tags.NormalizeAll(["#Rust", "go", "rust", "#CI", "#GO"]));
        Assert.Throws<ArgumentException>(() => Tags.NormalizeAll(["ok", "not ok"]));
    }

    [Fact]
    public void LooksLikeTag_and_DisplayAll() {
        Assert.True(Tags.LooksLikeTag("#builds"));
        // A lone hash is not a tag, and neither is a bare word without a hash, even though
        // normalizing would accept that word.
        Assert.False(Tags.LooksLikeTag("#"));
        Assert.False(Tags.LooksLikeTag("builds"));
        Assert.Equal("#builds #ci", Tags.DisplayAll(["builds", "ci"]));
        Assert.Equal("", Tags.DisplayAll([]));
    }

    [Theory]
    [InlineData(null, "normal")]
    [InlineData("  ", "normal")]
    [InlineData(" HIGH ", "high")]
    public void Priorities_normalize_known_values(string? raw, string expected) {
        Assert.True(Priorities.TryNormalize(raw, out string value));
        Assert.Equal(expected, value);
    }

    [Fact]
    public void Unknown_priority_is_refused_and_left_normal() {
        Assert.False(Priorities.TryNormalize("urgent", out string value));
        Assert.Equal(Priorities.Normal, value);
    }
}
