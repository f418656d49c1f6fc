/*
 * Tests the app and server builds from the stub requests, using Build to run the program and
 * inspect what it writes to the destination. The app tests check the bundle layout, the Info.plist
 * keys taken from the settings, and that the code seal covers every bundle file. They also check
 * that a second run reuses the hash cache, that appending keeps an edited Info.plist, and that
 * installing into the builds folder leaves out the binaries and signature. The other tests check
 * the flat layout of the server build and the CoreCLR runtime replacing Mono.
 */
using System.IO;
using System.Linq;
using Claunia.PropertyList;
using Xunit;

namespace MacStandalonePlayerBuildProgram.Tests
{
    public class AppBundleTests
    {
        [Fact]
        public void BuildsSealedBundleAndReusesHashCache()
        {
            // Runs stubs/requests/app.json with its destination moved into a new temporary folder.
            var build = Build.Run("app");

            Assert.Equal(0, build.ExitCode);
            foreach (var file in new[]
                     {
                         "Contents/Info.plist", "Contents/MacOS/My Game", "Contents/Frameworks/UnityPlayer.dylib",
                         "Contents/Frameworks/libMonoPosixHelper.dylib", "Contents/Frameworks/libmonobdwgc-2.0.dylib",
                         "Contents/Frameworks/libmono-native.dylib", "Contents/MonoBleedingEdge/etc/mono/config",
                         "Contents/Resources/DefaultPreferences.plist", "Contents/Resources/MainMenu.nib/keyedobjects.nib",
                         "Contents/Resources/PlayerIcon.icns", "Contents/Resources/unity default resources",
                         "Contents/Resources/Data/Managed/Assembly-CSharp.dll", "Contents/Resources/Data/app.info"
                     })
                Assert.True(build.Exists(file), file);
            // app.info holds the company name and product name, separated by a single newline.
            Assert.Equal("My Company\nMy Game", File.ReadAllText(build.PathOf("Contents/Resources/Data/app.info")));

            // The seal's "files" dictionary is keyed by bundle-relative path, so it can be
            // compared against a walk of the destination.
            var sealedFiles = (NSDictionary)build.Plist("Contents/_CodeSignature/CodeResources")["files"];
            var bundleFiles = Directory.GetFiles(build.Destination, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(build.Destination, f)).Where(f => f != "Contents/_CodeSignature/CodeResources");
            // Both sides are sorted because neither the directory walk nor the dictionary keys
            // have a set order. The seal must list every file except CodeResources itself.
            Assert.Equal(bundleFiles.OrderBy(f => f), sealedFiles.Keys.OrderBy(f => f));

            // The cache sits beside the destination in a folder named from the product name plus
            // "_Artifacts".
            var cacheFolder = $"{Path.GetDirectoryName(build.Destination)}/My Game_Artifacts/HashCache";
            var cacheFile = Assert.Single(Directory.GetFiles(cacheFolder));
            Assert.Equal(0, Build.Rerun(build.RequestPath, build.Destination).ExitCode);
            // A rerun on the same request must leave exactly the same single cache file, not add a
            // second entry.
            Assert.Equal(cacheFile, Assert.Single(Directory.GetFiles(cacheFolder)));
        }

        [Fact]
        public void WritesInfoPlistFromSettings()
        {
            var plist = Build.Run("app").Plist("Contents/Info.plist");

            Assert.Equal("My Game", plist["CFBundleExecutable"].ToString());
            Assert.Equal("My Game", plist["CFBundleName"].ToString());
            Assert.Equal("com.mycompany.mygame", plist["CFBundleIdentifier"].ToString());
            Assert.Equal("1.2.0", plist["CFBundleShortVersionString"].ToString());
            Assert.Equal("42", plist["CFBundleVersion"].ToString());
            Assert.Equal("public.app-category.games", plist["LSApplicationCategoryType"].ToString());
            Assert.Equal("11.0", plist["LSMinimumSystemVersion"].ToString());
            // The info string combines the player version, the build hash in parentheses and the
            // company name.
            Assert.Equal("Unity Player version 6000.0.1f1 (a1b2c3d4e5f6). (c) 2026 My Company", plist["CFBundleGetInfoString"].ToString());
            Assert.Equal("a1b2c3d4e5f6", plist["UnityBuildNumber"].ToString());
            Assert.Equal("The game scans QR codes.", plist["NSCameraUsageDescription"].ToString());
            // The request sets no microphone description, so the key is left out rather than
            // written empty.
            Assert.False(plist.ContainsKey("NSMicrophoneUsageDescription"));
            // Both schemes go into one URL type entry, in the order the request lists them.
            var urlType = (NSDictionary)Assert.Single((NSArray)plist["CFBundleURLTypes"]);
            Assert.Equal(new[] { "mygame", "mygame-beta" }, ((NSArray)urlType["CFBundleURLSchemes"]).Select(s => s.ToString()));

            // Removing the schemes setting must drop CFBundleURLTypes entirely rather than write
            // an empty array.
            var withoutSchemes = Build.Run("app", (player, mac) => mac.Remove("SupportedURLSchemes")).Plist("Contents/Info.plist");
            Assert.False(withoutSchemes.ContainsKey("CFBundleURLTypes"));
        }

        [Fact]
        public void BuildsHeadlessServerWithoutBundle()
        {
            var build = Build.Run("server");

            Assert.Equal(0, build.ExitCode);
            // A server build is flat: paths are rooted at the destination, with no Contents
            // folder.
            foreach (var file in new[]
                     {
                         "My Game", "UnityPlayer.dylib", "libMonoPosixHelper.dylib", "libmonobdwgc-2.0.dylib", "libmono-native.dylib",
                         "Data/Resources/unity default resources", "Data/Managed/Assembly-CSharp.dll", "Data/app.info", "MonoBleedingEdge/etc/mono/config"
                     })
                Assert.True(build.Exists(file), file);
            // None of the bundle-only parts may appear: no Info.plist, preferences, menu nib or
            // signature.
            foreach (var file in new[] { "Contents", "Info.plist", "DefaultPreferences.plist", "Data/Resources/MainMenu.nib", "_CodeSignature" })
                Assert.False(build.Exists(file), file);
        }

        [Fact]
        public void CopiesCoreClrRuntimeInsteadOfMono()
        {
            var build = Build.Run("coreclr");

            Assert.Equal(0, build.ExitCode);
            Assert.True(build.Exists("Contents/Resources/Data/CoreCLR/libcoreclr.dylib"));
            Assert.True(build.Exists("Contents/Resources/Data/CoreCLR/System.Private.CoreLib.dll"));
            // Choosing CoreCLR replaces the Mono runtime, so neither the Mono library nor
            // MonoBleedingEdge is copied.
            Assert.False(build.Exists("Contents/Frameworks/libmonobdwgc-2.0.dylib"));
            Assert.False(build.Exists("Contents/MonoBleedingEdge"));
        }

        [Fact]
        public void AppendKeepsInfoPlistAndBuildsFolderInstallSkipsVariationAndSigning()
        {
            // The first append build still writes a full Info.plist, because none exists yet.
            var append = Build.Run("app", (player, mac) => mac["ShouldAppendBuild"] = true);
            Assert.Contains("CFBundleExecutable", File.ReadAllText(append.PathOf("Contents/Info.plist")));
            File.WriteAllText(append.PathOf("Contents/Info.plist"), "kept");
            // The rerun uses the same request, which still has the append flag set, so the edited
            // Info.plist must survive.
            Assert.Equal(0, Build.Rerun(append.RequestPath, append.Destination).ExitCode);
            Assert.Equal("kept", File.ReadAllText(append.PathOf("Contents/Info.plist")));

            // This run writes Info.plist but skips the player variation and signing, so the
            // executable, frameworks, default resources and seal must all be absent.
            var install = Build.Run("app", (player, mac) => player["InstallIntoBuildsFolder"] = true);
            Assert.Equal(0, install.ExitCode);
            Assert.True(install.Exists("Contents/Info.plist"));
            foreach (var file in new[] { "Contents/MacOS", "Contents/Frameworks", "Contents/Resources/unity default resources", "Contents/_CodeSignature" })
                Assert.False(install.Exists(file), file);
        }
    }
}
