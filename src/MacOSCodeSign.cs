/*
 * Adds build-graph actions that copy and code-sign macOS app bundles and dylibs, or re-sign a
 * bundle in place. Each Setup works out the paths to declare as inputs and outputs. It then
 * registers a C# action on the current backend, passing Run and a small argument, and returns the
 * outputs. Run executes later, when the build backend runs that action. The bundle copy declares
 * the CodeResources file as an extra output when the source lacks one, because signing will create
 * it.
 */
using System;
using System.Linq;
using NiceIO;
using Bee.Core;
using UnityEditor.OSXStandalone.CodeSigning;
using PlayerBuildProgramLibrary;

public static class MacOSCodeSignBundleCopy
{
    private struct Data
    {
        public string source;
        public string dst;
    }

    private static void Run(CSharpActionContext ctx, Data data)
    {
        NPath source = data.source;
        NPath dst = data.dst;
        // The copy goes into dst's parent folder and skips meta files, using the same predicate
        // Setup uses to list outputs.
        source.Copy(dst.Parent, FilesHelper.SkipMetaFiles);

        // Every copied file gets the current time, so the outputs read as newer than the inputs
        // they were copied from.
        foreach (var file in dst.Files(true))
            file.SetLastWriteTimeUtc(DateTime.UtcNow);

        var signFlags = SignFlags.None;

        // This is the same test Setup makes. With no seal in the source, a simple OEM seal is
        // forced, which writes the CodeResources output Setup declared.
        if (!$"{source}/Contents/_CodeSignature/CodeResources".ToNPath().FileExists())
        {
            signFlags |= SignFlags.ForceSimpleOemSeal;
        }

        var result = new BundleSigner(dst.ToString()).Sign(signFlags, out _);
        // SealExists is accepted as success along with Ok; any other result fails the action.
        if (result != SigningError.Ok && result != SigningError.SealExists)
            throw new Exception(result.Message);
    }

    public static NPath[] Setup(NPath source, NPath dst)
    {
        var files = source.Files(true);
        // Each non-meta source file maps to the same relative path under dst, e.g.
        // source/Contents/Info.plist becomes dst/Contents/Info.plist.
        var outputFiles = files.Where(FilesHelper.SkipMetaFiles).Select(path => (NPath)$"{dst}/{path.RelativeTo(source)}");

        // If there's no CodeResources, simple oem signing generates it. We need to declare this as an output.
        if (!$"{source}/Contents/_CodeSignature/CodeResources".ToNPath().FileExists())
            outputFiles = outputFiles.Concat(new[] { (NPath)$"{dst}/Contents/_CodeSignature/CodeResources" });

        // Built once so the array declared as outputs is the same one returned.
        var finalOutputs = outputFiles.ToArray();

        var commandData = new Data
        {
            source = source.ToString(),
            dst = dst.ToString()
        };

        Backend.Current.AddCSharpAction(new CSharpActionArgs<Data>
        {
            Name = "MacOSCodeSignBundleCopy",
            DisplayName = "Code signing " + dst.FileName,
            Outputs = { finalOutputs },
            Inputs = { files },
            Method = Run,
            Argument = commandData
        });

        return finalOutputs;
    }
}

static class MacOSCodeSignDylibCopy
{
    private static void Run(CSharpActionContext ctx, SignFlags signFlags)
    {
        // These are the single input and single output declared in Setup.
        var source = ctx.Inputs[0];
        var dst = ctx.Targets[0];
        source.Copy(dst);
        var result = BundleSigner.SignDylib(dst.ToString(), signFlags);
        // Unlike the bundle copy, only Ok is accepted here.
        if (result != SigningError.Ok)
            throw new Exception(result.Message);

        // Stamped after signing, so the time is set on the final signed file.
        dst.SetLastWriteTimeUtc(DateTime.UtcNow);
    }
    public static NPath Setup(NPath source, NPath dst, SignFlags signFlags = SignFlags.None)
    {
        Backend.Current.AddCSharpAction(new CSharpActionArgs<SignFlags>
        {
            Name = "MacOSCodeSignDylibCopy",
            DisplayName = "Code signing " + dst.FileName,
            Outputs = { dst },
            Inputs = { source },
            Method = Run,
            Argument = signFlags
        });

        return dst;
    }
}

public static class MacOSCodeSignBundleInPlace
{
    private struct Data
    {
        public string bundle;
        public string executableSource;
        public string executableName;
        public string hashCache;
    }

    private static void Run(CSharpActionContext ctx, Data data)
    {
        NPath executableSource = data.executableSource;
        NPath hashCache = data.hashCache;
        // The executable lands at Contents/MacOS/executableName, the first output Setup declares.
        executableSource.Copy(data.bundle + "/Contents/MacOS/" + data.executableName);

        // A cache that fails to load only prints a warning, and signing goes ahead without it.
        try
        {
            if (hashCache.FileExists())
                HashUtils.LoadCache(hashCache);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"warning: An Exception was throw loading the code signing hash cache: {ex}");
        }

        const SignFlags flags = SignFlags.ForceSimpleOemSeal | SignFlags.ForceLazySigning | SignFlags.ForceInplaceSigning;
        var result = new BundleSigner(data.bundle).Sign(flags, out _);
        // The cache is written before the result is checked, so it is saved even when signing
        // fails.
        HashUtils.WriteCache(hashCache);

        if (result != SigningError.Ok)
            throw new Exception(result.Message);
    }

    public static NPath[] Setup(NPath bundle, NPath executableSource, NPath[] explicitInputs, string executableName, NPath hashCache)
    {
        // The cache file name joins the bundle name with an eight-digit hex hash of the bundle
        // path, e.g. "Game.app-0a1b2c3d.json".
        var hashCachePath = (NPath)$"{hashCache}/{bundle.FileName}-{bundle.GetHashCode():x8}.json";

        var outputs = new[] { (NPath)$"{bundle}/Contents/MacOS/{executableName}", (NPath)$"{bundle}/Contents/_CodeSignature/CodeResources" };
        // Declared outputs are removed from the explicit inputs so no path is both input and
        // output. The executable source is always added.
        var inputs = explicitInputs.Where(p => !outputs.Contains(p)).Concat(new[] { executableSource }).ToArray();

        var data = new Data
        {
            bundle = bundle.ToString(),
            executableSource = executableSource.ToString(),
            executableName = executableName,
            hashCache = hashCachePath.ToString()
        };

        Backend.Current.AddCSharpAction(new CSharpActionArgs<Data>
        {
            Name = "MacOSCodeSignBundleInPlace",
            DisplayName = "Code signing " + bundle.FileName,
            Outputs = { outputs },
            Inputs = { inputs },
            Method = Run,
            Argument = data
        });

        return outputs;
    }
}
