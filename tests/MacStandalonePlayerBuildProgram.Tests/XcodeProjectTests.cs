/*
 * Tests Xcode project export by parsing the written project.pbxproj files with the nested Project
 * helper. The helper resolves the GUID references between objects in the "objects" table, so a
 * test can go from a target to its phases, files and settings. The tests cover the Mono project,
 * the server template and append mode, and the rejection of an unsupported architecture. They also
 * cover the IL2CPP pair, in which the player project references and embeds the GameAssembly
 * project.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Claunia.PropertyList;
using Xunit;

namespace MacStandalonePlayerBuildProgram.Tests
{
    public class XcodeProjectTests
    {
        /// <summary>
        /// A written project.pbxproj, parsed with plist-cil.
        /// </summary>
        class Project
        {
            /// <summary>
            /// The pbxproj "objects" table, keyed by GUID string. All other references are GUIDs
            /// looked up here.
            /// </summary>
            readonly NSDictionary m_Objects;

            public Project(string path)
            {
                // project.pbxproj is in the ASCII (OpenStep) plist format, so the ASCII parser is
                // used.
                m_Objects = (NSDictionary)((NSDictionary)ASCIIPropertyListParser.ParseString(File.ReadAllText(path)))["objects"];
            }

            /// <summary>
            /// References are read as plist strings, so the GUID key comes from ToString.
            /// </summary>
            public NSDictionary this[NSObject guid] => (NSDictionary)m_Objects[guid.ToString()];

            public IEnumerable<NSDictionary> All(string isa) => m_Objects.Values.Cast<NSDictionary>().Where(o => o["isa"].ToString() == isa);

            /// <summary>
            /// Resolves an array of GUIDs, in array order.
            /// </summary>
            public IEnumerable<NSDictionary> List(NSDictionary owner, string key) => ((NSArray)owner[key]).Select(g => this[g]);

            /// <summary>
            /// Single throws when no target or more than one target has that name, which fails the
            /// test.
            /// </summary>
            public NSDictionary Target(string name) => All("PBXNativeTarget").Single(t => t["name"].ToString() == name);

            public NSDictionary Phase(NSDictionary target, string name) => List(target, "buildPhases").Single(p => p["name"]?.ToString() == name);

            /// <summary>
            /// Returns one value per build configuration, in list order. The tests expect two.
            /// </summary>
            public IEnumerable<string> Settings(NSDictionary target, string key) =>
                List(this[target["buildConfigurationList"]], "buildConfigurations").Select(c => ((NSDictionary)c["buildSettings"])[key]?.ToString());

            /// The paths a build phase copies, each with the attributes of its build file.
            public IEnumerable<string> Files(NSDictionary phase) =>
                List(phase, "files").Select(f => $"{this[f["fileRef"]]["path"]} {(f.TryGetValue("settings", out var s) ? string.Join(",", (NSArray)((NSDictionary)s)["ATTRIBUTES"]) : "")}");
        }

        [Fact]
        public void WritesXcodeProjectForMonoPlayer()
        {
            var build = Build.Run("xcode");

            Assert.Equal(0, build.ExitCode);
            // An Xcode export does no signing of its own.
            Assert.DoesNotContain("Code signing", build.Output);
            var project = new Project(build.PathOf("Xcode.xcodeproj/project.pbxproj"));
            var target = project.Target("My Game");
            // Each setting must have the same value in both configurations.
            foreach (var (key, value) in new[] { ("VALID_ARCHS", "arm64 x86_64"), ("UNITY_RUNTIME_VERSION", "6000.0.1f1"), ("UNITY_SCRIPTING_IL2CPP", "0"), ("MACOSX_DEPLOYMENT_TARGET", "11.0") })
                Assert.Equal(new[] { value, value }, project.Settings(target, key));

            const string signed = "CodeSignOnCopy,RemoveHeadersOnCopy";
            var embed = project.Phase(target, "Embed Frameworks");
            Assert.Equal("10", embed["dstSubfolderSpec"].ToString());
            // The Mono libraries are embedded in this order, each signed and stripped of headers
            // on copy.
            Assert.Equal(new[] { "libmonobdwgc-2.0.dylib", "libMonoPosixHelper.dylib", "libmono-native.dylib" }.Select(f => $"My Game/Frameworks/{f} {signed}"), project.Files(embed));
            var copyFiles = project.Phase(target, "CopyFiles");
            Assert.Equal(("1", "Contents"), (copyFiles["dstSubfolderSpec"].ToString(), copyFiles["dstPath"].ToString()));
            // MonoBleedingEdge is copied into Contents with no attributes, hence the trailing
            // space.
            Assert.Equal(new[] { "My Game/MonoBleedingEdge " }, project.Files(copyFiles));
            var plugIns = project.Phase(target, "CopyPlugIns");
            Assert.Equal("13", plugIns["dstSubfolderSpec"].ToString());
            // Unlike the app build, the project lists every file in the plugin folder, readme.txt
            // included.
            Assert.Equal(new[] { "Native.dylib", "Tool.bundle", "Plain.bundle", "readme.txt" }.Select(f => $"My Game/Plugins/{f} {signed}"), project.Files(plugIns));

            // The app request's scheme runs Debug; the server test switches it to Release.
            Assert.Contains("buildConfiguration = \"Debug\"", File.ReadAllText(build.PathOf("Xcode.xcodeproj/xcshareddata/xcschemes/My Game.xcscheme")));
            foreach (var file in new[] { "Main.cpp", "Info.plist", "Resources/PlayerIcon.icns", "Resources/MainMenu.nib/keyedobjects.nib", "Resources/Data/app.info", "Frameworks/UnityPlayer.dylib" })
                Assert.True(build.Exists($"My Game/{file}"), file);
        }

        [Fact]
        public void ServerUsesServerTemplateAndAppendKeepsExistingProject()
        {
            var server = Build.Run("xcode", (player, mac) =>
            {
                // The server flag comes together with the server variation folder, which supplies
                // the command-line tool template.
                mac["ServerPlayer"] = true;
                mac["VariationFolder"] = "stubs/player/Variations/macos_server";
                mac["XcodeDefaultRunConfig"] = "Release";
            });
            var projectPath = server.PathOf("Xcode.xcodeproj/project.pbxproj");
            Assert.Equal("com.apple.product-type.tool", new Project(projectPath).Target("My Game")["productType"].ToString());
            Assert.Contains("buildConfiguration = \"Release\"", File.ReadAllText(server.PathOf("Xcode.xcodeproj/xcshareddata/xcschemes/My Game.xcscheme")));
            Assert.True(server.Exists("My Game/Main.cpp"));
            Assert.False(server.Exists("My Game/Resources/MainMenu.nib"));

            // Changes a value in the project so that a rewrite on the next run would show.
            File.WriteAllText(projectPath, File.ReadAllText(projectPath).Replace("\"macosx\"", "\"appended\""));
            // The plain text replace relies on ToJsonString writing compact JSON with no spaces
            // after colons.
            var request = File.ReadAllText(server.RequestPath).Replace("\"ServerPlayer\":true", "\"ServerPlayer\":true,\"ShouldAppendBuild\":true");
            File.WriteAllText(server.RequestPath, request);
            Assert.Equal(0, Build.Rerun(server.RequestPath, server.Destination).ExitCode);
            // In append mode the existing project is kept, so the changed value survives.
            Assert.Contains("\"appended\"", File.ReadAllText(projectPath));
        }

        [Fact]
        public void UnsupportedArchitectureStopsTheBuild()
        {
            var build = Build.Run("xcode", (player, mac) => player["Architecture"] = "x86");

            Assert.Equal(1, build.ExitCode);
            // Only the architectures Xcode supports are accepted; "x86" stops the build with exit
            // code 1.
            Assert.Contains("Unsupported Xcode architecture x86", build.Output);
        }

        [Fact]
        public void WritesXcodeProjectsForIl2CppPlayer()
        {
            var build = Build.Run("xcode-il2cpp");

            Assert.Equal(0, build.ExitCode);
            var gameAssembly = new Project(build.PathOf("GameAssembly.xcodeproj/project.pbxproj"));
            var gameAssemblyTarget = gameAssembly.Target("GameAssembly");
            // Only source-root file references are compared, in the order they are written:
            // generated sources first, then the IL2CPP runtime sources and header.
            Assert.Equal(new[]
                {
                    "Il2CppOutputProject/Source/il2cppOutput/Assembly-CSharp.cpp", "Il2CppOutputProject/Source/il2cppOutput/GenericMethods.cpp",
                    "Il2CppOutputProject/IL2CPP/external/zlib.c", "Il2CppOutputProject/IL2CPP/libil2cpp/il2cpp-api.cpp", "Il2CppOutputProject/IL2CPP/libmono/mono-api.h"
                },
                gameAssembly.All("PBXFileReference").Where(f => f["sourceTree"].ToString() == "SOURCE_ROOT").Select(f => f["path"].ToString()));
            Assert.Equal(new[] { "$(TARGET_NAME)", "$(TARGET_NAME)" }, gameAssembly.Settings(gameAssemblyTarget, "PRODUCT_NAME"));
            Assert.Equal(new[] { "11.0", "11.0" }, gameAssembly.Settings(gameAssemblyTarget, "MACOSX_DEPLOYMENT_TARGET"));
            // The GameAssembly project must have exactly one script phase, which passes the
            // platform and the usymtool path.
            var script = gameAssembly.All("PBXShellScriptBuildPhase").Single()["shellScript"].ToString();
            Assert.Contains("--platform=MacOSX", script);
            Assert.Contains("--usymtool-path=\"$PROJECT_DIR/Il2CppOutputProject/IL2CPP/usymtool\"", script);

            var player = new Project(build.PathOf("Xcode IL2CPP.xcodeproj/project.pbxproj"));
            var target = player.Target("My Game");
            // The player project references the GameAssembly project once, and its target depends
            // on the GameAssembly target through a proxy.
            var projectReference = (NSDictionary)Assert.Single((NSArray)player.All("PBXProject").Single()["projectReferences"]);
            Assert.Equal("GameAssembly.xcodeproj", player[projectReference["ProjectRef"]]["path"].ToString());
            var dependency = Assert.Single(player.List(target, "dependencies"));
            Assert.Equal("GameAssembly", player[dependency["targetProxy"]]["remoteInfo"].ToString());
            Assert.Equal(new[] { "GameAssembly.dylib CodeSignOnCopy,RemoveHeadersOnCopy" }, player.Files(player.Phase(target, "Embed Frameworks")));
            Assert.Equal(new[] { "1", "1" }, player.Settings(target, "UNITY_SCRIPTING_IL2CPP"));
            // The lookup fails unless exactly one phase has this name, so the call alone asserts
            // that the symbol copy phase exists.
            player.Phase(target, "CopySymbolFile");

            // Generated sources, runtime files, libraries and player data are copied beside the
            // projects.
            foreach (var file in new[]
                     {
                         "Il2CppOutputProject/Source/il2cppOutput/Assembly-CSharp.cpp", "Il2CppOutputProject/IL2CPP/libmono/mono-api.h",
                         "Il2CppOutputProject/IL2CPP/il2cpp_root", "Il2CppOutputProject/IL2CPP/usymtool", "Libraries/baselib.a",
                         "My Game/Managed/Assembly-CSharp.dll", "My Game/Resources/Data/il2cpp_data/Metadata/global-metadata.dat"
                     })
                Assert.True(build.Exists(file), file);
        }

        [Fact]
        public void GameAssemblyProjectSitsBesideAnXcodeprojDestination()
        {
            // Ending the destination with an .xcodeproj name places the GameAssembly project in
            // that path's parent folder, not inside it.
            var build = Build.Run("xcode-il2cpp", (player, mac) => player["DestinationPath"] = $"{(string)player["DestinationPath"]}/Game.xcodeproj");

            Assert.Equal(0, build.ExitCode);
            Assert.True(File.Exists($"{Path.GetDirectoryName(build.Destination)}/GameAssembly.xcodeproj/project.pbxproj"));
            Assert.False(build.Exists("GameAssembly.xcodeproj"));
        }
    }
}
