// Stand-in for the Xcode project and plist API: project.pbxproj and plists read and written through plist-cil.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Claunia.PropertyList;

namespace UnityEditor.iOS.Xcode
{
    public enum PBXSourceTree
    {
        Group,
        Source
    }

    public class PBXProject
    {
        NSDictionary m_Root;

        NSDictionary Objects => (NSDictionary)m_Root["objects"];
        internal string ProjectGuid => m_Root["rootObject"].ToString();

        internal NSDictionary Object(string guid) => (NSDictionary)Objects[guid];

        internal static string Value(NSDictionary dict, string key) => dict.TryGetValue(key, out var value) ? value.ToString() : null;

        IEnumerable<string> List(string guid, string key) => ((NSArray)Object(guid)[key]).Select(o => o.ToString());

        internal void AddToList(string guid, string key, string item) => ((NSArray)Object(guid)[key]).Add(new NSString(item));

        internal string AddObject(string isa, NSDictionary fields)
        {
            var guid = Guid.NewGuid().ToString("N")[..24].ToUpperInvariant();
            fields.Add("isa", isa);
            Objects.Add(guid, fields);
            return guid;
        }

        public void ReadFromString(string text) => m_Root = (NSDictionary)ASCIIPropertyListParser.ParseString(text);

        public string WriteToString() => $"// !$*UTF8*$!\n{m_Root.ToASCIIPropertyList()}";

        public string TargetGuidByName(string name) =>
            Objects.FirstOrDefault(o => Value((NSDictionary)o.Value, "isa") == "PBXNativeTarget" && Value((NSDictionary)o.Value, "name") == name).Key;

        IEnumerable<string> BuildConfigs(string guid) => List(Value(Object(guid), "buildConfigurationList"), "buildConfigurations");

        public IEnumerable<string> BuildConfigNames() => BuildConfigs(ProjectGuid).Select(c => Value(Object(c), "name"));

        public string BuildConfigByName(string target, string name) => BuildConfigs(target).FirstOrDefault(c => Value(Object(c), "name") == name);

        public void SetBuildPropertyForConfig(string config, string name, string value) => ((NSDictionary)Object(config)["buildSettings"])[name] = new NSString(value);

        public void SetBuildProperty(string target, string name, string value)
        {
            foreach (var config in BuildConfigs(target))
                SetBuildPropertyForConfig(config, name, value);
        }

        public string AddFile(string path, string projectPath, PBXSourceTree sourceTree) =>
            AddFileReference(path, projectPath, sourceTree, null);

        public string AddFolderReference(string path, string projectPath, PBXSourceTree sourceTree) =>
            AddFileReference(path, projectPath, sourceTree, "folder");

        string AddFileReference(string path, string projectPath, PBXSourceTree sourceTree, string fileType)
        {
            var fields = new NSDictionary
            {
                { "path", path },
                { "name", Path.GetFileName(projectPath) },
                { "sourceTree", sourceTree == PBXSourceTree.Group ? "<group>" : "SOURCE_ROOT" }
            };
            if (fileType != null)
                fields.Add("lastKnownFileType", fileType);
            var guid = AddObject("PBXFileReference", fields);
            AddToList(Value(Object(ProjectGuid), "mainGroup"), "children", guid);
            return guid;
        }

        public string AddCopyFilesBuildPhase(string target, string name, string dstPath, string subfolderSpec) =>
            List(target, "buildPhases").FirstOrDefault(p => Value(Object(p), "name") == name && Value(Object(p), "dstPath") == dstPath && Value(Object(p), "dstSubfolderSpec") == subfolderSpec)
            ?? AddBuildPhase(target, "PBXCopyFilesBuildPhase", new() { { "name", name }, { "dstPath", dstPath }, { "dstSubfolderSpec", subfolderSpec } });

        public string AddShellScriptBuildPhase(string target, string name, string shellPath, string shellScript) =>
            AddBuildPhase(target, "PBXShellScriptBuildPhase", new() { { "name", name }, { "shellPath", shellPath }, { "shellScript", shellScript } });

        string AddBuildPhase(string target, string isa, NSDictionary fields)
        {
            fields.Add("files", new NSArray(0));
            var guid = AddObject(isa, fields);
            AddToList(target, "buildPhases", guid);
            return guid;
        }

        public void AddFileToBuildSection(string target, string buildPhase, string fileGuid) =>
            AddToList(buildPhase, "files", AddObject("PBXBuildFile", new() { { "fileRef", fileGuid } }));

        public string GetTargetProductFileRef(string target) => Value(Object(target), "productReference");

        internal IEnumerable<NSDictionary> BuildFiles(string target, string fileGuid) =>
            List(target, "buildPhases").SelectMany(p => List(p, "files")).Select(Object).Where(f => Value(f, "fileRef") == fileGuid);

        internal NSDictionary ExternalProject(string projectPath) =>
            ((NSArray)Object(ProjectGuid)["projectReferences"]).Cast<NSDictionary>()
            .Last(r => projectPath == null || Value(Object(Value(r, "ProjectRef")), "path") == projectPath);

        internal string AddContainerItemProxy(string projectPath, string proxyType, string remoteGuid, string remoteInfo) =>
            AddObject("PBXContainerItemProxy", new()
            {
                { "containerPortal", Value(ExternalProject(projectPath), "ProjectRef") },
                { "proxyType", proxyType },
                { "remoteGlobalIDString", remoteGuid },
                { "remoteInfo", remoteInfo }
            });
    }

    public class PlistElementDict
    {
        public PlistElementDict(NSDictionary values)
        {
            this.values = values;
        }

        public NSDictionary values { get; }

        public void SetString(string key, string value) => values[key] = new NSString(value);

        public PlistElementArray CreateArray(string key)
        {
            var array = new NSArray(0);
            values[key] = array;
            return new PlistElementArray(array);
        }
    }

    public class PlistElementArray
    {
        readonly NSArray m_Values;

        public PlistElementArray(NSArray values)
        {
            m_Values = values;
        }

        public PlistElementDict AddDict()
        {
            var dict = new NSDictionary();
            m_Values.Add(dict);
            return new PlistElementDict(dict);
        }

        public void AddString(string value) => m_Values.Add(new NSString(value));
    }

    public class PlistDocument
    {
        public PlistElementDict root { get; private set; } = new(new NSDictionary());

        public void ReadFromString(string text) => root = new PlistElementDict((NSDictionary)PropertyListParser.Parse(Encoding.UTF8.GetBytes(text)));

        public string WriteToString() => root.values.ToXmlPropertyList();
    }
}

namespace UnityEditor.iOS.Xcode.Extensions
{
    public static class PBXProjectExtensions
    {
        public static void SetCodeSignOnCopy(this PBXProject project, string target, string fileGuid, bool codeSign)
        {
            var attributes = codeSign ? new NSArray(new NSString("CodeSignOnCopy"), new NSString("RemoveHeadersOnCopy")) : new NSArray(0);
            foreach (var buildFile in project.BuildFiles(target, fileGuid))
                buildFile["settings"] = new NSDictionary { { "ATTRIBUTES", attributes } };
        }

        public static void AddFileToEmbedFrameworks(this PBXProject project, string target, string fileGuid)
        {
            project.AddFileToBuildSection(target, project.AddCopyFilesBuildPhase(target, "Embed Frameworks", "", "10"), fileGuid);
            project.SetCodeSignOnCopy(target, fileGuid, true);
        }

        public static void AddExternalProjectDependency(this PBXProject project, string path, string projectPath, PBXSourceTree sourceTree)
        {
            var productGroup = project.AddObject("PBXGroup", new() { { "name", "Products" }, { "children", new NSArray(0) }, { "sourceTree", "<group>" } });
            var projectReference = new NSDictionary { { "ProductGroup", productGroup }, { "ProjectRef", project.AddFile(path, projectPath, sourceTree) } };
            var projectObject = project.Object(project.ProjectGuid);
            if (!projectObject.ContainsKey("projectReferences"))
                projectObject.Add("projectReferences", new NSArray(0));
            ((NSArray)projectObject["projectReferences"]).Add(projectReference);
        }

        public static void AddExternalLibraryToEmbedFrameworks(this PBXProject project, string target, string libraryName, string remoteFileGuid, string projectPath, string remoteTargetName)
        {
            var proxy = project.AddContainerItemProxy(projectPath, "2", remoteFileGuid, remoteTargetName);
            var referenceProxy = project.AddObject("PBXReferenceProxy", new()
            {
                { "path", libraryName },
                { "fileType", "compiled.mach-o.dylib" },
                { "remoteRef", proxy },
                { "sourceTree", "BUILT_PRODUCTS_DIR" }
            });
            project.AddToList(PBXProject.Value(project.ExternalProject(projectPath), "ProductGroup"), "children", referenceProxy);
            project.AddFileToEmbedFrameworks(target, referenceProxy);
        }
    }
}
