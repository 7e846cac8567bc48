using HashRelay.Client;

namespace HashRelay.Tests;

public class HashRelayApiTests {
    [Theory]
    [InlineData("shot.png", "image/png")]
    [InlineData("/tmp/Photo.JPG", "image/jpeg")]
    [InlineData("a.jpeg", "image/jpeg")]
    [InlineData("notes.txt", null)]
    [InlineData("README", null)]
    public void ImageContentTypeFor_matches_extension_only(string path, string? expected)
        => Assert.Equal(expected, HashRelayApi.ImageContentTypeFor(path));
}
