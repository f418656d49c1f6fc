/*
 * Builds the macOS standalone player graph on top of a shared base build program. Each Setup
 * method registers copy, write, sign or shell actions and returns the output paths they produce,
 * and SetupPlayerBuild joins all of them. Two flags drive the path layout. Server builds use a
 * flat folder with no Contents, Resources or Frameworks levels. IDE-project builds put the
 * contents into an Xcode project folder instead of an app bundle. The Xcode project object is
 * created lazily and refuses access once its write has been set up, so it is written last. Bundle
 * signing is set up after every other action, because it reads the backend's full list of output
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.BuildLogic.MacOSX;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using UnityEditor.iOS.Xcode;
using UnityEditor.OSXStandalone.CodeSigning;
using Bee.Toolchain.Xcode;

public class MacStandalonePlayerBuildProgram : PlayerBuildProgramBase
{
    /// <summary>
    /// Backing field for XcodeProject; stays null until the getter first runs, and is never reset
    /// afterwards.
    /// </summary>
    MacOSPlayerXcodeProject m_XcodeProject;

    MacPlayerBuildConfig MacPlayerBuildConfig { get; }
    /// <summary>
    /// Server players are laid out flat, so most path properties below insert a folder level only
    /// when this is false.
    /// </summary>
    bool IsServer => MacPlayerBuildConfig.ServerPlayer;

    public MacStandalonePlayerBuildProgram(string[] args) : base(args)
    {
        // Read once here; several methods still fetch MacPlayerBuildConfig again from the same
        // input data, which yields the same config.
        MacPlayerBuildConfig = m_Context.InputData.Get<MacPlayerBuildConfig>();
        // Plist changes are detected by content hash, so rewriting an identical Info.plist does
        // not count as a change.
        m_Context.Backend.AddExtensionToBeScannedByHashInsteadOfTimeStamp(".plist");
    }

    /// <summary>
    /// For DestinationPath "Out/Game.app", a non-server build gives "Out/Game.app/Contents" and a
    /// server build gives "Out/Game.app/" with a trailing slash. IDE builds use the product folder
    /// inside the Xcode project directory instead.
    /// </summary>
    NPath ContentsPath => PlayerBuildConfig.GenerateIdeProject ? IDEUnityProjectPath : $"{DestinationPath}/{(IsServer ? "": "Contents")}";
    /// <summary>
    /// Non-server builds get "&lt;Contents&gt;/Resources"; server builds get
    /// "&lt;root&gt;/Data/Resources", matching the server layout used by SetupVariation.
    /// </summary>
    NPath PlayerResourcesDir => $"{ContentsPath}{(IsServer ? "/Data": "")}/Resources";
    NPath PlayerSourceDir => PlayerBuildConfig.PlayerPackage + "/Source/Player/MacPlayer";
    /// <summary>
    /// "Out/Game" becomes "Out/Game/Game.xcodeproj", while a destination already ending in
    /// .xcodeproj is used as is.
    /// </summary>
    NPath XcodeProjectPath => DestinationPath.Extension == "xcodeproj" ? DestinationPath : $"{DestinationPath}/{DestinationPath.FileName}.xcodeproj";
    /// <summary>
    /// Valid only for IDE builds; any path built from it outside an IDE build throws.
    /// </summary>
    NPath IDEProjectRootDirectory
    {
        get
        {
            if (!PlayerBuildConfig.GenerateIdeProject)
                throw new InvalidOperationException("Not generating an IDE project");
            return XcodeProjectPath.Parent;
        }
    }
    NPath IDEUnityProjectPath => $"{IDEProjectRootDirectory}/{PlayerBuildConfig.ProductName}";
    /// <summary>
    /// Inside the Xcode project, libraries are referenced by this project-relative folder rather
    /// than the base location.
    /// </summary>
    protected override NPath BaseLibDir => PlayerBuildConfig.GenerateIdeProject ? "Libraries/" : base.BaseLibDir;
    /// <summary>
    /// Non-server builds give "&lt;Contents&gt;/Resources/Data"; server builds give
    /// "&lt;root&gt;/Data".
    /// </summary>
    protected override NPath PlayerDataDir => $"{ContentsPath}{(IsServer ? "": "/Resources")}/Data";
    /// <summary>
    /// Non-server builds give "&lt;Contents&gt;/Frameworks"; server builds place libraries directly
    /// in the root folder.
    /// </summary>
    protected override NPath PlayerLibDir => $"{ContentsPath}{(IsServer ? "": "/Frameworks")}";
    protected override NPath PlayerPluginsDir => $"{ContentsPath}/PlugIns";
    protected override NPath GeneratedCodeLibraryExtension => new NPath(".dylib");
    protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data)
    {
        return new MacOSXBuildLogic(data);
    }

    protected override string Il2CppPlatformName => "MacOSX";

    /// <summary>
    /// Burst plugins are picked up from the staging copy of the bundle, not from the final
    /// destination.
    /// </summary>
    protected override NPath BurstPluginSourcePath => "Temp/StagingArea/" + DestinationPath.FileName + "/Contents/Plugins";

    /// <summary>
    /// Created on first use from the player's template project (MacServer or MacPlayer), targeting
    /// XcodeProjectPath. After SetupWriteProject has run, DidWriteProject is true and any further
    /// access throws, so plugins must be added before the project is written.
    /// </summary>
    MacOSPlayerXcodeProject XcodeProject
    {
        get
        {
            if (m_XcodeProject?.DidWriteProject == true)
                throw new InvalidOperationException("Trying to access xcode project after setting up writing of the project");
            return m_XcodeProject = m_XcodeProject ?? new MacOSPlayerXcodeProject(
                $"{PlayerSourceDir}/Mac{(IsServer ? "Server" : "Player")}.xcodeproj",
                XcodeProjectPath,
                MacPlayerBuildConfig.ShouldAppendBuild,
                FilesHelper.MakeValidFileName(PlayerBuildConfig.ProductName).ToString(),
                PlayerBuildConfig.ApplicationIdentifier);
        }
    }

    /// <summary>
    /// With ShouldAppendBuild set, an existing file at the path is kept rather than replaced;
    /// otherwise the text is written normally.
    /// </summary>
    NPath WriteTextNoOverwriteOnShouldAppend(NPath path, string content, string actionName = null)
    {
        if (m_Context.InputData.Get<MacPlayerBuildConfig>().ShouldAppendBuild)
            return NoOverwriteAction.SetupWriteText(path, content, actionName);
        return TextFile.Setup(path, content, actionName);
    }

    /// <summary>
    /// ToArray forces every lazy setup iterator to register its actions before SetupSignedBundle
    /// runs. This matters because SetupSignedBundle reads the backend's output files.
    /// SetupXcodeProject comes after the other steps because it writes the Xcode project, and the
    /// project cannot be touched after that.
    /// </summary>
    public override IEnumerable<NPath> SetupPlayerBuild()
	{
		var baseBuild = base.SetupPlayerBuild();
		var appInfo = base.SetupAppInfo();
		var prefs = SetupDefaultPreferences();
		var mainMenu = SetupMainMenu();
		var icon = SetupIcon();
		var plist = SetupInfoPlist();
		var variation = SetupVariation();
		var project = SetupXcodeProject();
		var setupOutputs = baseBuild.Concat(appInfo).Concat(prefs).Concat(mainMenu).Concat(icon).Concat(plist).Concat(variation).Concat(project).ToArray();
		return setupOutputs.Concat(SetupSignedBundle());
	}

    /// <summary>
    /// No signing is set up for IDE projects or installs into the builds folder. A server build
    /// copies the variation's UnityPlayer executable under the product name and signs it. A bundle
    /// build signs the bundle in place, covering every registered output under DestinationPath and
    /// using a hash cache in the artifacts folder.
    /// </summary>
    IEnumerable<NPath> SetupSignedBundle()
    {
        if (PlayerBuildConfig.GenerateIdeProject || PlayerBuildConfig.InstallIntoBuildsFolder)
            return Array.Empty<NPath>();
        var variationFolder = m_Context.InputData.Get<MacPlayerBuildConfig>().VariationFolder;
        // Lazy query; it is materialised with ToArray below, after the caller has already
        // registered all other outputs.
        var outputFiles = m_Context.Backend.AllOutputFiles.Where(p => p.IsChildOf(DestinationPath));
        var setup = new List<NPath>();
        if (IsServer)
        {
            setup.Add(MacOSCodeSignDylibCopy.Setup($"{variationFolder}/UnityPlayer", $"{DestinationPath}/{PlayerBuildConfig.ProductName}", SignFlags.None));
        }
        else
        {
            setup.AddRange(MacOSCodeSignBundleInPlace.Setup(DestinationPath, $"{variationFolder}/MacOS/UnityPlayer", outputFiles.ToArray(), PlayerBuildConfig.ProductName, $"{m_Artifacts}/HashCache"));
        }
        return setup;
    }

    /// <summary>
    /// For each architecture, this yields a copy of the built GameAssembly into the library folder.
    /// When usym generation is on, it also yields that architecture's il2cpp.usym under
    /// il2cpp_data/&lt;arch&gt;.
    /// </summary>
    protected override IEnumerable<NPath> SetupCopyIl2CppLibraries(NPath il2CppOutputPath)
    {
        foreach (var architecture in Architectures)
        {
            yield return Backend.Current.SetupCopyFile($"{PlayerLibDir}/{GameAssemblyName}", $"{il2CppOutputPath}/{GameAssemblyName}");
            if (Il2CppConfig.GenerateUsymFile)
                yield return CopyTool.Instance().Setup(PlayerDataDir.Combine("il2cpp_data/" + architecture.DisplayName + "/il2cpp.usym"), $"{Il2CppOutput}/build/{architecture.DisplayName}/il2cpp.usym");
        }
    }

    /// <summary>
    /// Returns false for null, for a root path, and for a name that is only an extension such as
    /// ".bundle", because FileNameWithoutExtension is empty there. Otherwise it returns whether the
    /// path has one of the given extensions.
    /// </summary>
    static bool CheckPathExtension(NPath path, params string[] extensions)
    {
        if (path == null)
            return false;
        if (path.IsRoot)
            return false;
        if (string.IsNullOrEmpty(path.FileNameWithoutExtension))
            return false;
        return path.HasExtension(extensions);
    }

    internal static bool IsMacOSBundlePlugin(NPath path)
    {
        return CheckPathExtension(path, ".framework", ".bundle");
    }

    /// <summary>
    /// In IDE builds the base copy runs first, and its outputs are registered with the Xcode
    /// project. Otherwise the plugin is signed while being copied: a .dylib, or a
    /// .framework/.bundle that is a plain file, goes through the single-file signer. A bundle
    /// directory goes through the bundle signer. Anything else yields no action.
    /// </summary>
    protected override IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null)
    {
        if (PlayerBuildConfig.GenerateIdeProject)
        {
            var result = base.SetupCopyPlugin(pluginPath, pluginDest, plugin).ToArray();
            var files = result;
            // A bundle directory yields one copied file per entry, but Xcode should reference the
            // bundle folder itself, so the list is replaced by a single destination path.
            if (IsMacOSBundlePlugin(pluginPath) && pluginPath.DirectoryExists())
            {
                // We need to remap this
                files = new[] {(NPath)$"{pluginDest}/{pluginPath.FileName}"};
            }
            XcodeProject.AddPlugin(files);
            return result;
        }
        // && binds tighter than ||, so this reads: a dylib, or a bundle-named path that is not a
        // directory.
        if (pluginPath.HasExtension("dylib") || IsMacOSBundlePlugin(pluginPath) && !pluginPath.DirectoryExists())
            return new[] {MacOSCodeSignDylibCopy.Setup(pluginPath, pluginDest, SignFlags.None)};
        if (IsMacOSBundlePlugin(pluginPath))
            return MacOSCodeSignBundleCopy.Setup(pluginPath, pluginDest);

        return Array.Empty<NPath>();
    }

	/// <summary>
	/// The preferences plist comes from the staging area; server builds have no Resources folder
	/// for it and get nothing.
	/// </summary>
	IEnumerable<NPath> SetupDefaultPreferences()
    {
        if (IsServer)
            yield break;
        yield return FilesHelper.SetupCopyFileTo(PlayerResourcesDir, PlayerBuildConfig.StagingArea + "/DefaultPreferences.plist");
    }

    /// <summary>
    /// The staging area icon is used when present. If it is missing, only IDE projects fall back to
    /// the template icon; a bundle build then gets no icon copy.
    /// </summary>
    IEnumerable<NPath> SetupIcon()
    {
        if (IsServer)
            yield break;
        var iconFile = (NPath)(PlayerBuildConfig.StagingArea + "/PlayerIcon.icns");
        if (iconFile.FileExists())
            yield return FilesHelper.SetupCopyFileTo(PlayerResourcesDir, iconFile);
        else if (PlayerBuildConfig.GenerateIdeProject)
            yield return FilesHelper.SetupCopyFileTo(PlayerResourcesDir, $"{PlayerSourceDir}/MacPlayerEntryPoint/Resources/PlayerIcon.icns");
    }

    /// <summary>
    /// A fresh checker is built from the current Mac config on each access.
    /// </summary>
    protected override FeatureChecks FeatureChecks
    {
        get
        {
            var config = m_Context.InputData.Get<MacPlayerBuildConfig>();
            return new MacStandaloneFeatureChecks(config);
        }
    }

    /// <summary>
    /// Null or empty values leave the key unset, so the template's value (if any) remains in the
    /// plist.
    /// </summary>
    internal static void AddStringValueIfNotEmpty(PlistElementDict dict, string name, string value) {
        if (!string.IsNullOrEmpty(value))
            dict.SetString(name, value);
    }

    /// <summary>
    /// Loads the template Info.plist, overwrites the bundle keys from the config, and writes the
    /// result to &lt;Contents&gt;/Info.plist. Server builds produce no plist.
    /// </summary>
    IEnumerable<NPath> SetupInfoPlist()
    {
        if (IsServer)
            yield break;
        var plistOutput = $"{ContentsPath}/Info.plist";
        var macConfig = m_Context.InputData.Get<MacPlayerBuildConfig>();
        var plistTemplate = (NPath)(PlayerBuildConfig.PlayerPackage + "/Source/Player/MacPlayer/MacPlayerEntryPoint/Info.plist");
        var text = plistTemplate.ReadAllText();
        var doc = new PlistDocument();
        doc.ReadFromString(text);
        var root = doc.root;

        root.SetString("CFBundleGetInfoString", $"Unity Player version {macConfig.FullUnityVersion}. {macConfig.UnityCopyright}");
        root.SetString("CFBundleExecutable", PlayerBuildConfig.ProductName);
        root.SetString("CFBundleIdentifier", macConfig.BundleIdentifier);
        root.SetString("LSApplicationCategoryType", macConfig.ApplicationCategoryType);
        root.SetString("CFBundleShortVersionString", macConfig.BundleVersion);
        root.SetString("CFBundleVersion", macConfig.BuildNumber);
        root.SetString("CFBundleName", PlayerBuildConfig.ProductName);
        // Takes the text inside the first parentheses of the full version, so "X.Y (rev)" gives
        // "rev". Without parentheses the group is unmatched and the value is an empty string.
        root.SetString("UnityBuildNumber", Regex.Match(macConfig.FullUnityVersion, @"\((.+)\)").Groups[1].Value);
        root.SetString("LSMinimumSystemVersion", macConfig.TargetOSVersion);

        AddStringValueIfNotEmpty(root, "NSCameraUsageDescription", macConfig.CameraUsageDescription);
        AddStringValueIfNotEmpty(root, "NSMicrophoneUsageDescription", macConfig.MicrophoneUsageDescription);
        AddStringValueIfNotEmpty(root, "NSBluetoothAlwaysUsageDescription", macConfig.BluetoothUsageDescription);

        // With no schemes, the template's CFBundleURLTypes entry is dropped entirely. Otherwise it
        // becomes one dict with an empty name listing every scheme in order.
        if (macConfig.SupportedURLSchemes == null || macConfig.SupportedURLSchemes.Length == 0)
        {
            root.values.Remove("CFBundleURLTypes");
        }
        else
        {
            var types = root.CreateArray("CFBundleURLTypes");
            var firstType = types.AddDict();
            firstType.SetString("CFBundleURLName", "");
            var schemes = firstType.CreateArray("CFBundleURLSchemes");
            foreach (var scheme in macConfig.SupportedURLSchemes)
            {
                schemes.AddString(scheme);
            }
        }

        // Goes through the append-aware writer, so an appended build keeps its existing
        // Info.plist.
        yield return WriteTextNoOverwriteOnShouldAppend(plistOutput, doc.WriteToString());
    }

    /// <summary>
    /// Copies the runtime pieces from the prebuilt variation folder: default resources,
    /// UnityPlayer.dylib, and the files for the scripting backend. Nothing is copied when
    /// installing into the builds folder.
    /// </summary>
    List<NPath> SetupVariation()
    {
        if (PlayerBuildConfig.InstallIntoBuildsFolder)
            return new List<NPath>();
        var variationFolder = m_Context.InputData.Get<MacPlayerBuildConfig>().VariationFolder;
        var result = new List<NPath>
        {
            CopyTool.Instance().Setup($"{PlayerResourcesDir}/unity default resources",
                $"{variationFolder}{(IsServer ? "/Data": "")}/Resources/unity default resources")
        };

        // IDE projects get a plain copy, because the project handles signing. Bundle builds sign
        // the dylib as it is copied.
        if (PlayerBuildConfig.GenerateIdeProject)
        {
            result.Add(CopyTool.Instance().Setup($"{PlayerLibDir}/UnityPlayer.dylib",
                $"{variationFolder}{(IsServer ? "": "/Frameworks")}/UnityPlayer.dylib"));
        }
        else
        {
            result.Add(MacOSCodeSignDylibCopy.Setup($"{variationFolder}{(IsServer ? "": "/Frameworks")}/UnityPlayer.dylib",
                $"{PlayerLibDir}/UnityPlayer.dylib", SignFlags.None));
        }

        if (PlayerBuildConfig.ScriptingBackend == ScriptingBackend.CoreCLR)
        {
            // The CoreCLR runtime is taken from the shared folder under the lowercased
            // architecture name, for example "<shared>/x64/CoreCLR" when Architecture is "X64".
            result.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerDataDir.Combine("CoreCLR"), CoreCLRSharedFolder.Combine(PlayerBuildConfig.Architecture.ToLower() + "/CoreCLR")));
        }
        else if (PlayerBuildConfig.ScriptingBackend == ScriptingBackend.Mono2x)
        {
            result.AddRange(new[]
            {
                CopyTool.Instance().Setup($"{PlayerLibDir}/libMonoPosixHelper.dylib",
                    $"{variationFolder}{(IsServer ? "": "/Frameworks")}/libMonoPosixHelper.dylib"),
                CopyTool.Instance().Setup($"{PlayerLibDir}/libmonobdwgc-2.0.dylib",
                    $"{variationFolder}{(IsServer ? "": "/Frameworks")}/libmonobdwgc-2.0.dylib"),
                CopyTool.Instance().Setup($"{PlayerLibDir}/libmono-native.dylib",
                    $"{variationFolder}{(IsServer ? "": "/Frameworks")}/libmono-native.dylib")
            });
            // Mono's configuration files are copied next to the player contents from the player
            // package.
            result.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory($"{ContentsPath}/MonoBleedingEdge/etc", PlayerBuildConfig.PlayerPackage + "/MonoBleedingEdge/etc"));
        }

        return result;
    }

    /// <summary>
    /// Server builds have no menu bar resources.
    /// </summary>
    IEnumerable<NPath> SetupMainMenu()
    {
        if (IsServer)
            return Array.Empty<NPath>();
        return FilesHelper.SetupCopyOfExistingFilesInDirectory($"{PlayerResourcesDir}/MainMenu.nib", PlayerBuildConfig.PlayerPackage + "/Source/Player/MacPlayer/MacPlayerEntryPoint/Resources/MainMenu.nib");
    }

    /// <summary>
    /// Without symbol files, the input is signed straight to its destination. With symbol files,
    /// dsymutil extracts symbols and strip writes a stripped copy, which is what gets signed. For
    /// input "out/GameAssembly.dylib", the symbols go to "out/GameAssembly.dSYM" and the stripped
    /// file to "out/GameAssembly.dylib.unsigned". The dSYM is also copied into the player backup
    /// folder.
    /// </summary>
    IEnumerable<NPath> SetupIl2CppSymbolStrippingAndSigning(NPath unstrippedInput, NPath destinationExecutable)
    {
        var postStripExecutableName = unstrippedInput;
        var result = new List<NPath>();
        if (Il2CppConfig.CreateSymbolFiles)
        {
            // Create the symbol output directory
            var symbolOutputDirectoryName = unstrippedInput.FileNameWithoutExtension + ".dSYM";
            NPath symbolsArtifactDirectory = $"{unstrippedInput.Parent}/{symbolOutputDirectoryName}";
            // Also replace the original file with a copy that has been stripped
            postStripExecutableName = $"{unstrippedInput}.unsigned";
            var symbolCommand = Backend.Current.AddShellCommandAction(new ShellCommandArgs
            {
                Name = "IL2CPP Symbol File",
                DisplayName = $"Extracting symbols {symbolOutputDirectoryName}",
                Inputs = { unstrippedInput },
                Command = "dsymutil",
                Arguments =
                {
                    "-o", symbolsArtifactDirectory.InQuotes(), unstrippedInput.InQuotes()
                },
                OutputDirectories =
                {
                    symbolsArtifactDirectory
                }
            });
            // The dSYM directory is returned as an output so callers can depend on the symbol
            // extraction.
            result.Add(symbolsArtifactDirectory);
            var stripCommand = Backend.Current.AddShellCommandAction(new ShellCommandArgs
            {
                Name = "IL2CPP Symbol Stripping",
                DisplayName = $"Stripping symbols {destinationExecutable}",
                Outputs =
                {
                    postStripExecutableName
                },
                Inputs =
                {
                    unstrippedInput
                },
                Command = "strip",
                Arguments =
                {
                    "-x", "-o", postStripExecutableName.InQuotes(), unstrippedInput.InQuotes(),
                },
                // dsymutil rewrites the input file, thus we run it first, then strip duplicates
            });

            result.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerBackupDir}/{symbolOutputDirectoryName}", symbolsArtifactDirectory));
        }

        result.Add(MacOSCodeSignDylibCopy.Setup(postStripExecutableName, destinationExecutable, SignFlags.SkipUltimateAppSigning));
        return result;
    }

    /// <summary>
    /// Combines the per-architecture binaries with lipo into one multi-architecture file, using the
    /// first toolchain's Xcode SDK. The merged file is then copied into deployDirectory under
    /// lipo's output file name.
    /// </summary>
    static NPath SetupIl2CppMergeArchitectures(
        List<BuiltNativeProgram> builtNativePrograms,
        NPath deployDirectory,
        ToolChain toolChain)
    {
        var xcodeSdk = toolChain.Sdk as XcodeSdk;
        var lipoDestination = Lipo.Setup(xcodeSdk, builtNativePrograms.Select(p => p.Path).ToArray());

        return CopyTool.Instance().Setup($"{deployDirectory}/{lipoDestination.FileName}", lipoDestination);
    }

    /// <summary>
    /// Several toolchains mean several architectures, which are merged first. A single one is used
    /// directly. The first toolchain is passed along only to find the SDK.
    /// </summary>
    protected override IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(
        IReadOnlyDictionary<ToolChain, BuiltNativeProgram> builtNativePrograms, NPath deployDirectory)
    {
        var toolChain = builtNativePrograms.First().Key;

        var unstrippedExecutable = builtNativePrograms.Count > 1
            ? SetupIl2CppMergeArchitectures(builtNativePrograms.Values.ToList(), Il2CppOutput, toolChain)
            : builtNativePrograms.Values.First().Path;

        // The final name is always GameAssemblyName, whatever the merged or built file was called.
        var destinationExecutable = $"{deployDirectory}/{GameAssemblyName}";
        return SetupIl2CppSymbolStrippingAndSigning(unstrippedExecutable, destinationExecutable);
    }

    /// <summary>
    /// Fills the IDE project: entry-point sources, the IL2CPP output and runtime sources, tools,
    /// data, and a separate GameAssembly project. The main Xcode project is written last, after
    /// which XcodeProject can no longer be used. Bundle builds get nothing from here.
    /// </summary>
    IEnumerable<NPath> SetupXcodeProject()
    {
        if (!PlayerBuildConfig.GenerateIdeProject)
            return Array.Empty<NPath>();
        var output = new List<NPath>();

        output.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(IDEUnityProjectPath, $"{PlayerSourceDir}/MacPlayerEntryPoint",
            path =>
            {
                // Server projects take only Main.cpp. Player projects take everything except
                // Info.plist and the icon, which SetupInfoPlist and SetupIcon produce.
                return IsServer ? (path.FileName == "Main.cpp") : (path.FileName != "Info.plist" && path.FileName != "PlayerIcon.icns");
            }));

        var il2CppFilesInProject = new List<NPath>();
        GameAssemblyXcodeProject gameAssemblyXcodeProject = null;
        if (PlayerBuildConfig.ScriptingBackend == ScriptingBackend.IL2CPP)
        {
            string[] il2CppCommandLineSwitches = null;
            // Fills the switches array through the ref argument; the remap below depends on it
            // having been set.
            var generatedSourceCodeFiles = SetupIl2CppIdeCommandLine(ref il2CppCommandLineSwitches, "Il2CppOutputProject/IL2CPP")
                .GeneratedCode.Sources.ForAny();

            RemapUsymtoolPathToProject(il2CppCommandLineSwitches);

            // Turns "<Il2CppOutput>/cpp/Foo.cpp" into
            // "Il2CppOutputProject/Source/il2cppOutput/Foo.cpp", the same relative path the copy
            // below writes to.
            NPath MapPathToProject(NPath p) =>
                $"Il2CppOutputProject/Source/il2cppOutput/{p.RelativeTo($"{Il2CppOutput}/cpp")}";
            var foldersWithSourceCode = new[] { "c", "cpp", "h", "m", "mm" };

            il2CppFilesInProject.AddRange(generatedSourceCodeFiles.Select(p => MapPathToProject(p)));
            output.AddRange(generatedSourceCodeFiles.Select(p => CopyTool.Instance().Setup($"{IDEProjectRootDirectory}/{MapPathToProject(p)}", p)));

            // These runtime sources are only listed by project path here; the files themselves
            // arrive through SetupCopyIl2CppContentsForIDEProject.
            foreach (var folder in new[] { "external", "libil2cpp", "libmono" })
                il2CppFilesInProject.AddRange($"{EditorConfig.Il2CppDir}/{folder}".ToNPath().Files(foldersWithSourceCode, true).Select(p => $"Il2CppOutputProject/IL2CPP/{p.RelativeTo(EditorConfig.Il2CppDir)}").ToNPaths());

            output.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{IDEUnityProjectPath}/Managed", LinkerOutput));

            // Copy Supporting Files
            // We don't want to share includes because we have 2 different build systems
            // building stuff for the same project.
            var il2CppOutputProjectDirectory = $"{IDEProjectRootDirectory}/Il2CppOutputProject";
            output.AddRange(SetupCopyIl2CppContentsForIDEProject(il2CppOutputProjectDirectory, "build", "external", "libil2cpp", "libmono"));

            var il2CppRoot = (NPath)$"{il2CppOutputProjectDirectory}/IL2CPP/il2cpp_root";
            output.Add(CopyTool.Instance().Setup(il2CppRoot, $"{EditorConfig.Il2CppDir}/{il2CppRoot.FileName}"));

            var il2CppSymbolHandler = (NPath)$"{il2CppOutputProjectDirectory}/IL2CPP/usymtool";
            output.Add(CopyTool.Instance().Setup(il2CppSymbolHandler, $"{EditorConfig.EditorContentsPath}/Tools/macosx/{il2CppSymbolHandler.FileName}"));

            var il2CppSymbolHandlerARM64 = (NPath)$"{il2CppOutputProjectDirectory}/IL2CPP/usymtoolarm64";
            output.Add(CopyTool.Instance().Setup(il2CppSymbolHandlerARM64, $"{EditorConfig.EditorContentsPath}/Tools/macosx/{il2CppSymbolHandlerARM64.FileName}"));

            output.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerDataDir}/il2cpp_data", $"{Il2CppOutput}/data"));

            output.Add(CopyTool.Instance().Setup($"{il2CppOutputProjectDirectory}/IL2CPP/BeeLocalCacheTool", $"{EditorConfig.EditorContentsPath}/Tools/BuildPipeline/BeeLocalCacheTool"));

            // Would be better to reference it as /usr/lib/libbaselib.a but that doesn't seem to work
            output.Add(CopyTool.Instance().Setup($"{IDEProjectRootDirectory}/Libraries/baselib.a", $"{PlatformBuildTargetDir}/baselib.a"));

            // GameAssembly Xcode project
            gameAssemblyXcodeProject = new GameAssemblyXcodeProject($"{PlayerSourceDir}/GameAssembly.xcodeproj", $"{IDEProjectRootDirectory}/GameAssembly.xcodeproj");
            // Xcode file references are added relative to the source tree, so an absolute path is
            // rejected with an exception.
            foreach (var sourceFile in il2CppFilesInProject)
            {
                if (!sourceFile.IsRelative)
                    throw new ArgumentException($"Source file paths should be expressed in a project relative way '{sourceFile}'");
                gameAssemblyXcodeProject.AddFile(sourceFile.ToString(), sourceFile.ToString(), PBXSourceTree.Source);
            }

            // Adds a script phase that runs IL2CPP with the remapped switches for the configured
            // architecture.
            gameAssemblyXcodeProject.AddIl2CppBuildScript(gameAssemblyXcodeProject.GameAssemblyTarget, PlayerBuildConfig.Architecture, il2CppCommandLineSwitches, GameAssemblyName, false);
        }

        // A missing IL2CPP config counts as no debug files.
        var writeDebugFiles = Il2CppConfig?.GenerateUsymFile ?? false;
        output.AddRange(XcodeProject.SetupWriteProject(m_Context.InputData, gameAssemblyXcodeProject, writeDebugFiles));

        return output;
    }

    /// <summary>
    /// Points the first --usymtool-path switch at the usymtool copied into the project, using
    /// $PROJECT_DIR, which Xcode resolves at build time. Later matches are left unchanged, and with
    /// no match the array is not modified.
    /// </summary>
    static void RemapUsymtoolPathToProject(string[] il2CppCommandLineSwitches)
    {
        // Change the usym tool path to packed structure
        for (var i = 0; i < il2CppCommandLineSwitches.Length; ++i)
        {
            if (il2CppCommandLineSwitches[i].StartsWith("--usymtool-path="))
            {
                il2CppCommandLineSwitches[i] = "--usymtool-path=\"$PROJECT_DIR/Il2CppOutputProject/IL2CPP/usymtool\"";
                return;
            }
        }
    }
}
