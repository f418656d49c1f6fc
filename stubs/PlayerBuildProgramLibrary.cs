// Stand-in for the host's player-build library: the request's data, the base build program and its helpers, and the Xcode project base.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Serialization;
using Bee.Tools;
using BeeBuildProgramCommon.Data;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee;
using Unity.IL2CPP.Bee.BuildLogic;
using UnityEditor.iOS.Xcode;

namespace BeeBuildProgramCommon.Data
{
    public class ConfigurationData
    {
        public string UnityVersion { get; set; }
        public string Il2CppDir { get; set; }
        public string EditorContentsPath { get; set; }
    }
}

namespace PlayerBuildProgramLibrary.Data
{
    public enum ScriptingBackend
    {
        Mono2x,
        Mono = Mono2x,
        IL2CPP,
        CoreCLR
    }

    public class PlayerBuildConfig
    {
        public string DestinationPath { get; set; }
        public string ProductName { get; set; }
        public string CompanyName { get; set; }
        public string ApplicationIdentifier { get; set; }
        public string PlayerPackage { get; set; }
        public string StagingArea { get; set; }
        public ScriptingBackend ScriptingBackend { get; set; }
        public string Architecture { get; set; }
        public bool GenerateIdeProject { get; set; }
        public bool InstallIntoBuildsFolder { get; set; }
        public Plugin[] Plugins { get; set; }
        public string[] UsedTypes { get; set; }
    }
}

namespace PlayerBuildProgramLibrary
{
    public class Plugin
    {
        public string AssetPath { get; set; }
    }

    public record Feature(string TypeName, string Message);

    public abstract class FeatureChecks
    {
        public abstract IEnumerable<Feature> Features { get; }
    }

    public record BuildContext(ObjectsFromDisk InputData, Backend Backend);

    public record Il2CppIdeProject(NativeProgram GeneratedCode);

    public static class StringExtensions
    {
        public static string Replace(this string text, Dictionary<string, string> replacements) =>
            replacements.Aggregate(text, (current, pair) => current.Replace(pair.Key, pair.Value));
    }

    public static class FilesHelper
    {
        public static bool SkipMetaFiles(NPath path) => !path.HasExtension("meta");

        public static NPath MakeValidFileName(string name) => string.Concat(name.Select(c => "/\\:*?\"<>|".Contains(c) ? '_' : c));

        public static NPath SetupCopyFileTo(NPath directory, NPath file) => CopyTool.Instance().Setup(directory.Combine(file.FileName), file);

        public static NPath[] SetupCopyOfExistingFilesInDirectory(NPath destination, NPath source, Func<NPath, bool> filter = null) =>
            source.Files(true).Where(filter ?? (_ => true)).Select(f => CopyTool.Instance().Setup(destination.Combine(f.RelativeTo(source)), f)).ToArray();

        public static NPath[] SetupCopyOfGeneratedFilesInDirectory(NPath destination, NPath source)
        {
            Backend.Current.AddAction($"Copying {source} to {destination}", new[] { source }, new[] { destination }, () =>
            {
                foreach (var file in source.Files(true))
                    file.Copy(destination.Combine(file.RelativeTo(source)));
            });
            return new[] { destination };
        }
    }

    public static class NoOverwriteAction
    {
        public static NPath SetupWriteText(NPath path, string text, string actionName = null)
        {
            Backend.Current.AddAction(actionName ?? $"Writing {path} unless it exists", Array.Empty<NPath>(), new[] { path }, () =>
            {
                if (!path.FileExists())
                    path.WriteAllText(text);
            });
            return path;
        }
    }

    public abstract class PlayerBuildProgramBase
    {
        protected readonly BuildContext m_Context;
        protected readonly NPath m_Artifacts;

        protected PlayerBuildProgramBase(string[] args)
        {
            m_Context = new BuildContext(new ObjectsFromDisk(args[0]), new Backend());
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            EditorConfig = m_Context.InputData.Get<ConfigurationData>();
            Il2CppConfig = m_Context.InputData.Get<Il2CppConfig>();
            m_Artifacts = $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}_Artifacts";
        }

        protected PlayerBuildConfig PlayerBuildConfig { get; }
        protected ConfigurationData EditorConfig { get; }
        protected Il2CppConfig Il2CppConfig { get; }
        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath Il2CppOutput => $"{m_Artifacts}/il2cppOutput";
        protected NPath PlayerBackupDir => $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}_BackUpThisFolder_ButDontShipItWithYourGame";
        protected NPath LinkerOutput => $"{PlayerBuildConfig.StagingArea}/Data/Managed";
        protected NPath PlatformBuildTargetDir => PlayerBuildConfig.PlayerPackage;
        protected virtual NPath BaseLibDir => PlatformBuildTargetDir;
        protected NPath CoreCLRSharedFolder => $"{EditorConfig.EditorContentsPath}/CoreCLR";
        protected string GameAssemblyName => "GameAssembly" + GeneratedCodeLibraryExtension;

        protected IEnumerable<Architecture> Architectures =>
            (PlayerBuildConfig.Architecture == "x64arm64" ? new[] { "x64", "arm64" } : new[] { PlayerBuildConfig.Architecture })
            .Select(a => new Architecture { DisplayName = a });

        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string Il2CppPlatformName { get; }
        protected abstract NPath BurstPluginSourcePath { get; }
        protected abstract FeatureChecks FeatureChecks { get; }
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);
        protected abstract IEnumerable<NPath> SetupCopyIl2CppLibraries(NPath il2CppOutputPath);
        protected abstract IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(IReadOnlyDictionary<ToolChain, BuiltNativeProgram> builtNativePrograms, NPath deployDirectory);

        public void RunBuildProgram()
        {
            SetupPlayerBuild().ToArray();
            m_Context.Backend.Run();
        }

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            var result = new List<NPath>(FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerDataDir, $"{PlayerBuildConfig.StagingArea}/Data"));
            var plugins = (PlayerBuildConfig.Plugins ?? Array.Empty<Plugin>()).Select(p => ((NPath)p.AssetPath, p))
                .Concat(BurstPluginSourcePath.Files().Select(f => (f, (Plugin)null)));
            foreach (var (path, plugin) in plugins)
                result.AddRange(SetupCopyPlugin(path, $"{PlayerPluginsDir}/{path.FileName}", plugin));

            foreach (var feature in FeatureChecks.Features.Where(f => PlayerBuildConfig.UsedTypes?.Contains(f.TypeName) == true))
                Console.WriteLine($"warning: {feature.Message}");

            if (PlayerBuildConfig.ScriptingBackend == ScriptingBackend.IL2CPP && !PlayerBuildConfig.GenerateIdeProject)
            {
                result.AddRange(SetupIl2CppConversion());
                var buildLogic = MakePlatformBuildLogic(new EnvironmentData());
                var programs = Architectures.ToDictionary(a => buildLogic.ToolChainFor(a),
                    a => new BuiltNativeProgram { Path = $"{Il2CppOutput}/build/{a.DisplayName}/{GameAssemblyName}" });
                NPath deployDirectory = $"{Il2CppOutput}/deploy";
                result.AddRange(SetupPostProcessingAndDeploymentOfIl2CppPrograms(programs, deployDirectory));
                result.AddRange(SetupCopyIl2CppLibraries(deployDirectory));
            }
            return result;
        }

        NPath[] SetupIl2CppConversion() => FilesHelper.SetupCopyOfGeneratedFilesInDirectory(Il2CppOutput, $"{PlayerBuildConfig.StagingArea}/Il2CppOutput");

        protected IEnumerable<NPath> SetupAppInfo() =>
            new[] { TextFile.Setup($"{PlayerDataDir}/app.info", $"{PlayerBuildConfig.CompanyName}\n{PlayerBuildConfig.ProductName}") };

        protected virtual IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null) =>
            pluginPath.DirectoryExists()
                ? FilesHelper.SetupCopyOfExistingFilesInDirectory(pluginDest, pluginPath, FilesHelper.SkipMetaFiles)
                : new[] { CopyTool.Instance().Setup(pluginDest, pluginPath) };

        protected Il2CppIdeProject SetupIl2CppIdeCommandLine(ref string[] switches, string il2cppDirInProject)
        {
            SetupIl2CppConversion();
            switches = new[]
            {
                $"--platform={Il2CppPlatformName}",
                $"--baselib-directory={BaseLibDir}",
                $"--usymtool-path={EditorConfig.EditorContentsPath}/Tools/macosx/usymtool"
            };
            NPath generatedCode = $"{PlayerBuildConfig.StagingArea}/Il2CppOutput/cpp";
            var sources = new NativeProgramSources();
            sources.AddRange(generatedCode.Files(new[] { "c", "cpp", "h" }, true).Select(f => Il2CppOutput.Combine("cpp").Combine(f.RelativeTo(generatedCode))));
            return new Il2CppIdeProject(new NativeProgram(sources));
        }

        protected IEnumerable<NPath> SetupCopyIl2CppContentsForIDEProject(NPath directory, params string[] folders) =>
            folders.SelectMany(f => FilesHelper.SetupCopyOfExistingFilesInDirectory($"{directory}/IL2CPP/{f}", $"{EditorConfig.Il2CppDir}/{f}")).ToArray();
    }

    public class PlayerXcodeProjectBase : PBXProject
    {
        readonly NPath m_TemplatePath;
        readonly NPath m_TargetPath;
        readonly Func<string, string> m_Transform;
        protected bool m_UseDebugConfig;

        public PlayerXcodeProjectBase(NPath templatePath, NPath targetPath, bool appendMode, Func<string, string> transform)
        {
            m_TemplatePath = templatePath;
            m_TargetPath = targetPath;
            m_Transform = transform;
            var existingProject = targetPath.Combine("project.pbxproj");
            ReadFromString(appendMode && existingProject.FileExists()
                ? existingProject.ReadAllText()
                : transform(templatePath.Combine("project.pbxproj").ReadAllText()));
        }

        protected virtual string SchemeSrcName => null;
        protected virtual string SchemeDstName => null;
        public bool DidWriteProject { get; private set; }

        public void AddTargetDependency(string target, string remoteTarget, string remoteName)
        {
            var proxy = AddContainerItemProxy(null, "1", remoteTarget, remoteName);
            var dependency = AddObject("PBXTargetDependency", new() { { "name", remoteName }, { "targetProxy", proxy } });
            AddToList(target, "dependencies", dependency);
        }

        public void AddIl2CppBuildScript(string target, string architecture, string[] switches, string outputName, bool developmentBuild)
        {
            AddShellScriptBuildPhase(target, "Build GameAssembly", "/bin/sh",
                $"\"$PROJECT_DIR/Il2CppOutputProject/IL2CPP/build/il2cpp\" --architecture={architecture} {string.Join(" ", switches)} --outputpath=\"$CONFIGURATION_BUILD_DIR/{outputName}\"");
        }

        public IEnumerable<NPath> SetupWriteProject(bool skipScheme)
        {
            var written = new List<NPath> { TextFile.Setup(m_TargetPath.Combine("project.pbxproj"), WriteToString()) };
            if (SchemeSrcName != null && !skipScheme)
            {
                var scheme = m_Transform(m_TemplatePath.Combine($"xcshareddata/xcschemes/{SchemeSrcName}.xcscheme").ReadAllText());
                scheme = Regex.Replace(scheme, "(<LaunchAction[^>]*buildConfiguration = \")[^\"]*", $"${{1}}{(m_UseDebugConfig ? "Debug" : "Release")}");
                written.Add(TextFile.Setup(m_TargetPath.Combine($"xcshareddata/xcschemes/{SchemeDstName}.xcscheme"), scheme));
            }
            DidWriteProject = true;
            return written;
        }
    }
}
