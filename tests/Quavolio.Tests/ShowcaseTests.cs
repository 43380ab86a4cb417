/*
 * Each test runs the Player with -showcase and a scene name, writing shots into a fresh temporary
 * folder, with no input script. It then checks the exit code, the printed output and the PNG files
 * made. Where shots are checked, the folder is deleted in a finally block.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Quavolio.Tests;

/// <summary>Showcase scenes (-showcase X) run through the Player, from the command line to the exit code.</summary>
public class ShowcaseTests
{
    static (int Code, string Output, string Shots) Showcase(string what, int seconds)
    {
        // A new GUID gives each run its own folder, so the shots of different runs don't mix.
        var shots = Path.Combine(Path.GetTempPath(), "quavolio-showcase-" + Guid.NewGuid().ToString("N"));
        var (code, output) = Run.Player(TimeSpan.FromSeconds(seconds), null, "-showcase", what, "-shots", shots);
        return (code, output, shots);
    }

    [Fact]
    public void BuildKitWritesItsSixViewsAtFullSizeAndQuits()
    {
        var (code, output, shots) = Showcase("BuildKit", 120);
        try
        {
            // Passing the output as the message shows the Player's log when the exit code is not
            // 0.
            Assert.True(code == 0, output);
            var files = Directory.GetFiles(shots, "BuildKit-*.png");
            Assert.Equal(6, files.Length);
            foreach (var file in files)
            {
                // The IHDR chunk follows the 8-byte signature: width and height, big-endian, at 16 and 20.
                var head = File.ReadAllBytes(file).AsSpan(0, 24);
                // These eight bytes are the fixed PNG signature.
                Assert.True(head.Slice(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }), file);
                // Each shot must be 1600 by 900 pixels.
                Assert.Equal(1600, BinaryPrimitives.ReadInt32BigEndian(head.Slice(16)));
                Assert.Equal(900, BinaryPrimitives.ReadInt32BigEndian(head.Slice(20)));
            }
        }
        finally { if (Directory.Exists(shots)) Directory.Delete(shots, true); }
    }

    [Fact]
    public void CheckLogsTheWorldsFingerprintAndQuits()
    {
        var (code, output, _) = Showcase("Check", 400);
        Assert.True(code == 0, output);
        // Either "read" or "built" is accepted, each followed by counts and eight-hex-digit values
        // for heights and rivers.
        Assert.Matches(new Regex(@"WORLD (read|built) check heights \d+:[0-9a-f]{8} rivers \d+:[0-9a-f]{8}"), output);
        Assert.Contains("World ready for seed 1", output);
    }

    [Theory]
    [InlineData("NoSuchModel", 2, "SHOWCASE missing art for NoSuchModel (model False, material False)")]
    public void SceneWithoutItsArtSaysSoAndQuitsWithItsCode(string what, int exit, string line)
    {
        var (code, output, shots) = Showcase(what, 120);
        Assert.True(code == exit, output);
        Assert.Contains(line, output);
        if (Directory.Exists(shots)) Directory.Delete(shots, true);
    }

    [Theory]
    [InlineData("Zombies", 28)]
    [InlineData("Survivors", 12)]
    public void BodiesOnThePlaceholderArtTakeTheirShotsAndQuit(string what, int count)
    {
        var (code, output, shots) = Showcase(what, 120);
        try
        {
            Assert.True(code == 0, output);
            // Only PNG files whose names start with the scene name are counted.
            Assert.Equal(count, Directory.GetFiles(shots, what + "-*.png").Length);
        }
        finally { if (Directory.Exists(shots)) Directory.Delete(shots, true); }
    }
}
