// Stand-in for the NiceIO path library: the NPath members that the build program and the other stand-ins call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public class NPath
    {
        readonly string m_Path;

        public NPath(string path)
        {
            var normalised = path.Replace('\\', '/');
            while (normalised.Contains("//"))
                normalised = normalised.Replace("//", "/");
            m_Path = normalised.Length > 1 ? normalised.TrimEnd('/') : normalised;
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public override string ToString() => m_Path;
        public override bool Equals(object obj) => obj is NPath other && other.m_Path == m_Path;

        public override int GetHashCode()
        {
            var hash = 2166136261u;
            foreach (var c in m_Path)
                hash = (hash ^ c) * 16777619u;
            return (int)hash;
        }

        public string FileName => Path.GetFileName(m_Path);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(m_Path);
        public string Extension => Path.GetExtension(m_Path).TrimStart('.');
        public NPath Parent => Path.GetDirectoryName(m_Path) is { Length: > 0 } parent ? parent : ".";
        public bool IsRoot => m_Path == "/";
        public bool IsRelative => !Path.IsPathRooted(m_Path);

        public bool HasExtension(params string[] extensions) =>
            extensions.Any(e => string.Equals(e.TrimStart('.'), Extension, StringComparison.OrdinalIgnoreCase));

        public NPath Combine(NPath path) => $"{m_Path}/{path}";
        public string InQuotes() => $"\"{m_Path}\"";
        public bool FileExists() => File.Exists(m_Path);
        public bool DirectoryExists() => Directory.Exists(m_Path);
        public string ReadAllText() => File.ReadAllText(m_Path);
        public void SetLastWriteTimeUtc(DateTime time) => File.SetLastWriteTimeUtc(m_Path, time);
        public NPath RelativeTo(NPath basePath) => Path.GetRelativePath(basePath.m_Path, m_Path);

        public bool IsChildOf(NPath parent) =>
            Path.GetFullPath(m_Path).StartsWith(Path.GetFullPath(parent.m_Path).TrimEnd('/') + "/");

        public NPath EnsureParentDirectoryExists()
        {
            Directory.CreateDirectory(Parent.m_Path);
            return this;
        }

        public void WriteAllText(string text) => File.WriteAllText(EnsureParentDirectoryExists().m_Path, text);

        public NPath[] Files(bool recurse = false) =>
            DirectoryExists()
                ? Directory.GetFiles(m_Path, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Select(f => (NPath)f).OrderBy(f => f.m_Path, StringComparer.Ordinal).ToArray()
                : Array.Empty<NPath>();

        public NPath[] Files(string[] extensionsWithoutDot, bool recurse = false) =>
            Files(recurse).Where(f => f.HasExtension(extensionsWithoutDot)).ToArray();

        public NPath Copy(NPath dest, Func<NPath, bool> fileFilter = null)
        {
            if (!DirectoryExists())
            {
                File.Copy(m_Path, dest.EnsureParentDirectoryExists().m_Path, true);
                return dest;
            }
            var target = dest.Combine(FileName);
            foreach (var file in Files(true).Where(fileFilter ?? (_ => true)))
                file.Copy(target.Combine(file.RelativeTo(this).m_Path));
            return target;
        }
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);
        public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => new NPath(p));
    }
}
