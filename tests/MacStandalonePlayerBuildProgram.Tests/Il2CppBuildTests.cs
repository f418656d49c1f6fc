/*
 * Tests the IL2CPP build. With two architectures, GameAssembly is merged into a universal file,
 * and its symbols are extracted to the backup folder and then stripped. Per-architecture usym
 * files are copied, and the seal records the final bytes. With a single architecture and no symbol
 * files, the staged library is copied byte for byte.
 */
using System;
using System.IO;
using Claunia.PropertyList;
using Xunit;

namespace MacStandalonePlayerBuildProgram.Tests
{
    public class Il2CppBuildTests
    {
        [Fact]
        public void MergesStripsAndSignsGameAssembly()
        {
            var build = Build.Run("il2cpp");

            Assert.Equal(0, build.ExitCode);
            var gameAssembly = File.ReadAllBytes(build.PathOf("Contents/Frameworks/GameAssembly.dylib"));
            // A universal file: the fat magic, two slices, x86_64 (CPU type 0x01000007) and arm64 (0x0100000C).
            Assert.Equal(new byte[] { 0xCA, 0xFE, 0xBA, 0xBE, 0, 0, 0, 2, 1, 0, 0, 7 }, gameAssembly[..12]);
            // Offset 28 is the 8-byte fat header plus one 20-byte slice entry, so these bytes are
            // the second slice's CPU type.
            Assert.Equal(new byte[] { 1, 0, 0, 12 }, gameAssembly[28..32]);
            // The backup folder sits beside the destination, named from the product name.
            var backup = $"{Path.GetDirectoryName(build.Destination)}/My Game IL2CPP_BackUpThisFolder_ButDontShipItWithYourGame";
            Assert.True(File.Exists($"{backup}/GameAssembly.dSYM/Contents/Info.plist"));
            Assert.True(build.Exists("Contents/Resources/Data/il2cpp_data/x64/il2cpp.usym"));
            Assert.True(build.Exists("Contents/Resources/Data/il2cpp_data/arm64/il2cpp.usym"));
            Assert.Contains("Stripping symbols", build.Output);
            var sealedFiles = (NSDictionary)build.Plist("Contents/_CodeSignature/CodeResources")["files"];
            // The seal must hold the base64 SHA-256 of the file as shipped, so signing has to come
            // after merging and stripping.
            Assert.Equal(Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(gameAssembly)), sealedFiles["Contents/Frameworks/GameAssembly.dylib"].ToString());
        }

        [Fact]
        public void SingleArchitectureWithoutSymbolFilesIsNeitherMergedNorStripped()
        {
            var build = Build.Run("il2cpp", (player, mac) =>
            {
                player["Architecture"] = "arm64";
                // Il2CppConfig sits at the request root, so it is reached through the player
                // section's parent.
                player.Parent["Il2CppConfig"]["CreateSymbolFiles"] = false;
            });

            Assert.Equal(0, build.ExitCode);
            Assert.DoesNotContain("Merging architectures", build.Output);
            Assert.DoesNotContain("Extracting symbols", build.Output);
            Assert.DoesNotContain("Stripping symbols", build.Output);
            // The relative stub path works because Run has set the current directory to the
            // project root.
            Assert.Equal(File.ReadAllBytes("stubs/staging/Il2CppOutput/build/arm64/GameAssembly.dylib"), File.ReadAllBytes(build.PathOf("Contents/Frameworks/GameAssembly.dylib")));
        }
    }
}
