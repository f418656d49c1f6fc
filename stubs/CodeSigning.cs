// Stand-in for the engine's Mach-O code signer: it seals bundles with a plist of file hashes and signs no binary.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Claunia.PropertyList;
using NiceIO;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    [Flags]
    public enum SignFlags
    {
        None = 0,
        SkipUltimateAppSigning = 1,
        ForceSimpleOemSeal = 2,
        ForceLazySigning = 4,
        ForceInplaceSigning = 8
    }

    public enum BundleSignTarget
    {
        Bundle
    }

    public class SigningError
    {
        public static readonly SigningError Ok = new("Ok");
        public static readonly SigningError SealExists = new("The bundle is already sealed");

        public SigningError(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class BundleSigner
    {
        readonly NPath m_Bundle;

        public BundleSigner(string bundle)
        {
            m_Bundle = bundle;
        }

        public SigningError Sign(SignFlags flags, out BundleSignTarget target)
        {
            target = BundleSignTarget.Bundle;
            if (!m_Bundle.Combine("Contents").DirectoryExists())
                return new SigningError($"{m_Bundle} is not a bundle");
            var seal = m_Bundle.Combine("Contents/_CodeSignature/CodeResources");
            if (seal.FileExists() && !flags.HasFlag(SignFlags.ForceSimpleOemSeal))
                return SigningError.SealExists;
            var files = new NSDictionary();
            foreach (var file in m_Bundle.Files(true).Where(f => !f.Equals(seal)))
                files.Add(file.RelativeTo(m_Bundle).ToString(), HashUtils.Hash(file, flags.HasFlag(SignFlags.ForceLazySigning)));
            seal.WriteAllText(new NSDictionary { { "files", files } }.ToXmlPropertyList());
            return SigningError.Ok;
        }

        public static SigningError SignDylib(string path, SignFlags flags) =>
            File.Exists(path) ? SigningError.Ok : new SigningError($"Cannot sign {path}: there is no such file");
    }

    public static class HashUtils
    {
        record Entry(long Size, DateTime Time, string Hash);

        static Dictionary<string, Entry> s_Cache = new();

        public static void LoadCache(NPath path) => s_Cache = JsonSerializer.Deserialize<Dictionary<string, Entry>>(path.ReadAllText());

        public static void WriteCache(NPath path) => path.WriteAllText(JsonSerializer.Serialize(s_Cache));

        internal static string Hash(NPath file, bool lazy)
        {
            var info = new FileInfo(file.ToString());
            if (lazy && s_Cache.TryGetValue(info.FullName, out var entry) && entry.Size == info.Length && entry.Time == info.LastWriteTimeUtc)
                return entry.Hash;
            var hash = Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(info.FullName)));
            s_Cache[info.FullName] = new Entry(info.Length, info.LastWriteTimeUtc, hash);
            return hash;
        }
    }
}
