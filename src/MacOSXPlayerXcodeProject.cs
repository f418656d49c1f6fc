/*
 * Fills Xcode project templates for the macOS player. One project holds the GameAssembly library
 * target, and the other holds the main app target, with its placeholders replaced by the product
 * name and bundle identifier. The main project's SetupWriteProject sets build properties, then
 * wires in backend content. For IL2CPP this is the GameAssembly project dependency, embedding and
 * optional usym copy; for Mono it is runtime dylibs and the MonoBleedingEdge folder. Both
 * SetupWriteProject methods are iterators, so none of these edits happen until the result is
 * enumerated. The GameAssembly files come out before the main project's own files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;
using UnityEditor.iOS.Xcode;
using UnityEditor.iOS.Xcode.Extensions;
using Bee.Serialization;
using Unity.IL2CPP.Bee.BuildLogic;
using BeeBuildProgramCommon.Data;
using PlayerBuildProgramLibrary.Data;
using PlayerBuildProgramLibrary;

public class GameAssemblyXcodeProject : PlayerXcodeProjectBase
{
    string m_GameAssemblyTarget;

    public GameAssemblyXcodeProject(NPath templatePath, NPath targetPath)
        : base(templatePath, targetPath, false, s => s)
    {
        // Resolved once at construction, so the template must contain a target named GameAssembly.
        m_GameAssemblyTarget = TargetGuidByName("GameAssembly");
    }

    public string GameAssemblyTarget { get { return m_GameAssemblyTarget; } }

    public IEnumerable<NPath> SetupWriteProject(ObjectsFromDisk inputData)
    {
        MacPlayerBuildConfig macConfig = inputData.Get<MacPlayerBuildConfig>();
        // Every build configuration gets the same product name and the deployment target from the
        // Mac config.
        foreach (var configName in BuildConfigNames())
        {
            var buildConfig = BuildConfigByName(m_GameAssemblyTarget, configName);

            SetBuildPropertyForConfig(buildConfig, "PRODUCT_NAME", "$(TARGET_NAME)");
            SetBuildPropertyForConfig(buildConfig, "MACOSX_DEPLOYMENT_TARGET", macConfig.TargetOSVersion);
        }

        return SetupWriteProject(false);
    }
}

public class MacOSPlayerXcodeProject : PlayerXcodeProjectBase
{
    string m_MainTarget;
    string m_SafeProductName;

    public MacOSPlayerXcodeProject(NPath templatePath, NPath targetPath, bool appendMode, string safeProductName, string applicationIdentifier)
        : base(templatePath, targetPath, appendMode, s => s.Replace(new Dictionary<string, string>
            {
                { "MacPlayerExec", safeProductName },
                { "MacPlayerEntryPoint", safeProductName },
                { "com.unity3d.ProductBundleIdentifier", applicationIdentifier },
            }))
    {
        m_SafeProductName = safeProductName;
        m_MainTarget = TargetGuidByName(safeProductName);
    }

    /// <summary>
    /// The template's scheme called "scheme" is written out under the product name.
    /// </summary>
    protected override string SchemeSrcName { get { return "scheme"; } }
    protected override string SchemeDstName { get { return m_SafeProductName; } }

    public string MainTarget { get { return m_MainTarget; } }

    /// <summary>
    /// Maps the player architecture to the VALID_ARCHS value. For example, "x64arm64" gives "arm64
    /// x86_64" for a universal build, and any other unlisted value throws.
    /// </summary>
    static string XCodeArchitectureForArchitecture(string architecture)
    {
        switch (architecture)
        {
            case "x64":
                return "x86_64";
            case "arm64":
                return "arm64";
            case "x64arm64":
                return "arm64 x86_64";
            default:
                throw new NotSupportedException("Unsupported Xcode architecture " + architecture);
        }
    }

    public void AddPlugin(NPath[] plugins)
    {
        // Plugins are referenced by file name only under the product folder's Plugins path.
        var relativePluginFolderPath = (NPath)(m_SafeProductName + "/Plugins");
        // plugins are copied to the PlugIns/ folder, with no subfolders
        // https://developer.apple.com/library/mac/documentation/MacOSX/Conceptual/BPFrameworks/Concepts/WhatAreFrameworks.html#//apple_ref/doc/uid/20002303-124599
        var copyBuildPhase = AddCopyFilesBuildPhase(m_MainTarget, "CopyPlugIns", "", "13"); // 13: PlugIns Folder

        foreach (var plugin in plugins)
        {
            var relativePath = $"{relativePluginFolderPath}/{plugin.FileName}";
            var fileRef = AddFile(relativePath, relativePath, PBXSourceTree.Group);

            AddFileToBuildSection(m_MainTarget, copyBuildPhase, fileRef);
            // Each plugin is marked to be code-signed when Xcode copies it.
            this.SetCodeSignOnCopy(m_MainTarget, fileRef, true);
        }
    }

    /// <summary>
    /// Nothing runs until the caller enumerates the result, and the project is only written once
    /// enumeration reaches the base files at the end.
    /// </summary>
    internal IEnumerable<NPath> SetupWriteProject(ObjectsFromDisk inputData, GameAssemblyXcodeProject  il2cppPBXProject, bool generateUsymFile)
    {
        var macConfig = inputData.Get<MacPlayerBuildConfig>();
        var playerBuildConfig = inputData.Get<PlayerBuildConfig>();
        var editorConfig = inputData.Get<ConfigurationData>();
        // Sets the base class's debug flag from the Mac config's default Xcode run configuration.
        m_UseDebugConfig = macConfig.XcodeDefaultRunConfig == MacPlayerBuildConfig.XcodeBuildConfig.Debug;

        SetBuildProperty(MainTarget, "VALID_ARCHS", XCodeArchitectureForArchitecture(playerBuildConfig.Architecture));
        SetBuildProperty(MainTarget, "UNITY_RUNTIME_VERSION", editorConfig.UnityVersion);
        // Written as the string "1" for IL2CPP and "0" otherwise.
        SetBuildProperty(MainTarget, "UNITY_SCRIPTING_IL2CPP", (playerBuildConfig.ScriptingBackend == ScriptingBackend.IL2CPP ? 1 : 0).ToString());
        SetBuildProperty(MainTarget, "MACOSX_DEPLOYMENT_TARGET", macConfig.TargetOSVersion);

        switch (playerBuildConfig.ScriptingBackend)
        {
            case ScriptingBackend.IL2CPP:
                // The GameAssembly dependency and embedding are added only when the build is not
                // being appended.
                if (!macConfig.ShouldAppendBuild)
                {
                    // We need to specify the relative path to the GameAssembly project explicitely
                    // as Xcode would otherwise fallback to using the library from the local framework
                    // folder if it already exists in there from a previous il2cpp build
                    this.AddExternalProjectDependency("GameAssembly.xcodeproj", "GameAssembly.xcodeproj", PBXSourceTree.Group);
                    AddTargetDependency(m_MainTarget, il2cppPBXProject.GameAssemblyTarget, "GameAssembly");
                    this.AddExternalLibraryToEmbedFrameworks(m_MainTarget, "GameAssembly.dylib", il2cppPBXProject.GetTargetProductFileRef(il2cppPBXProject.GameAssemblyTarget), "GameAssembly.xcodeproj", "GameAssembly");
                }

                // The GameAssembly project is written first, and its files are passed through to
                // the caller.
                var il2cppFiles = il2cppPBXProject.SetupWriteProject(inputData);
                foreach (var file in il2cppFiles)
                    yield return file;

                if (generateUsymFile)
                {
                    // A shell phase copies il2cpp.usym from the build folder into the app's
                    // il2cpp_data resources.
                    AddShellScriptBuildPhase(TargetGuidByName(m_SafeProductName),  "CopySymbolFile", "/bin/sh", "cp \"$BUILD_DIR/$CONFIGURATION/il2cpp.usym\" \"$BUILD_DIR/$CONFIGURATION/$EXECUTABLE_NAME.app/Contents/Resources/Data/il2cpp_data/il2cpp.usym\"");
                }
                break;
            case ScriptingBackend.Mono:
                // copy over all .dylib files for mono
                string frameworksDir = $"{m_SafeProductName}{(macConfig.ServerPlayer ? "" : "/Frameworks")}";
                foreach (var file in new[] { "libmonobdwgc-2.0.dylib", "libMonoPosixHelper.dylib", "libmono-native.dylib" })
                {
                    string relativePath = $"{frameworksDir}/{file}";
                    string fileRef = AddFile(relativePath, relativePath, PBXSourceTree.Group);
                    this.AddFileToEmbedFrameworks(m_MainTarget, fileRef);
                }

                // copy over the MonoBleedingEdge folder
                string monoDir = $"{m_SafeProductName}/MonoBleedingEdge";
                // The folder lands under Contents for a normal player, or at the wrapper root for
                // a server player.
                string copyFilesBuildPhase = AddCopyFilesBuildPhase(m_MainTarget, "CopyFiles", macConfig.ServerPlayer ? "" : "Contents", "1"); // 1: Wrapper Folder
                string monoDirRef = AddFolderReference(monoDir, monoDir, PBXSourceTree.Group);
                AddFileToBuildSection(m_MainTarget, copyFilesBuildPhase, monoDirRef);
                break;

            default:
                throw new NotSupportedException("Unknown scripting backend: " + playerBuildConfig.ScriptingBackend);
        }

        // Written last, after all target edits above are in place.
        var baseFiles = SetupWriteProject(false);
        foreach (var file in baseFiles)
            yield return file;
    }
}
