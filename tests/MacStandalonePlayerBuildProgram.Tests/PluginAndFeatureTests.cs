/*
 * Tests native plugin handling and usage description warnings in the app build. The plugin test
 * adds a bundle that already carries a seal; that seal must stay untouched, while other bundles
 * are signed and .meta and stray files are left out. A missing plugin path fails the build. Usage
 * warnings appear only for features whose description is missing.
 */
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

namespace MacStandalonePlayerBuildProgram.Tests
{
    public class PluginAndFeatureTests
    {
        [Fact]
        public void CopiesAndSignsNativePlugins()
        {
            // This bundle is made outside the stubs and added by absolute path.
            var sealedBundle = $"{Directory.CreateTempSubdirectory().FullName}/Sealed.bundle";
            Directory.CreateDirectory($"{sealedBundle}/Contents/_CodeSignature");
            File.WriteAllText($"{sealedBundle}/Contents/_CodeSignature/CodeResources", "original seal");
            var build = Build.Run("app", (player, mac) => player["Plugins"].AsArray().Add(new JsonObject { ["AssetPath"] = sealedBundle }));

            Assert.Equal(0, build.ExitCode);
            Assert.True(build.Exists("Contents/PlugIns/Native.dylib"));
            // File.Exists proves Plain.bundle is copied as a single file, not as a folder.
            Assert.True(File.Exists(build.PathOf("Contents/PlugIns/Plain.bundle")));
            Assert.True(build.Exists("Contents/PlugIns/Tool.bundle/Contents/Info.plist"));
            // Unity .meta files inside a bundle must not be copied.
            Assert.False(build.Exists("Contents/PlugIns/Tool.bundle/Contents/Info.plist.meta"));
            Assert.True(build.Exists("Contents/PlugIns/Tool.bundle/Contents/_CodeSignature/CodeResources"));
            // The bundle that already carries a seal is copied without being re-signed.
            Assert.Equal("original seal", File.ReadAllText(build.PathOf("Contents/PlugIns/Sealed.bundle/Contents/_CodeSignature/CodeResources")));
            Assert.False(build.Exists("Contents/PlugIns/readme.txt"));
        }

        [Fact]
        public void MissingPluginFailsTheBuild()
        {
            var build = Build.Run("app", (player, mac) => player["Plugins"].AsArray().Add(new JsonObject { ["AssetPath"] = "stubs/staging/Plugins/Missing.dylib" }));

            // A missing plugin gives exit code 1, and the output names the file.
            Assert.Equal(1, build.ExitCode);
            Assert.Contains("Missing.dylib", build.Output);
        }

        [Fact]
        public void WarnsOfUsedFeaturesWithoutUsageDescription()
        {
            const string camera = "warning: WebCamTexture class is used";
            const string microphone = "warning: Microphone class is used";
            // The app request has a camera description but no microphone description, so only the
            // microphone warning is expected.
            var output = Build.Run("app").Output;
            Assert.Contains(microphone, output);
            Assert.DoesNotContain(camera, output);

            // Swapping the two descriptions must swap the two warnings.
            output = Build.Run("app", (player, mac) =>
            {
                mac.Remove("CameraUsageDescription");
                mac["MicrophoneUsageDescription"] = "Voice chat";
            }).Output;
            Assert.Contains(camera, output);
            Assert.DoesNotContain(microphone, output);
        }
    }
}
