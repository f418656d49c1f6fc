// Stand-in for the host's build backend: actions kept in the order they are set up, and run in that order.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Core
{
    public class PathList : List<NPath>
    {
        public void Add(IEnumerable<NPath> paths) => AddRange(paths);
    }

    public class CSharpActionContext
    {
        public PathList Inputs { get; init; }
        public PathList Targets { get; init; }
    }

    public class CSharpActionArgs<T>
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public PathList Inputs { get; } = new();
        public PathList Outputs { get; } = new();
        public Action<CSharpActionContext, T> Method { get; set; }
        public T Argument { get; set; }
    }

    public class ShellCommandArgs
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Command { get; set; }
        public List<string> Arguments { get; } = new();
        public PathList Inputs { get; } = new();
        public PathList Outputs { get; } = new();
        public PathList OutputDirectories { get; } = new();
    }

    public class Backend
    {
        record BuildAction(string DisplayName, NPath[] Inputs, NPath[] Outputs, Action Run);

        readonly List<BuildAction> m_Actions = new();

        public static Backend Current { get; private set; }

        public Backend()
        {
            Current = this;
        }

        public IEnumerable<NPath> AllOutputFiles => m_Actions.SelectMany(a => a.Outputs);

        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(string extension)
        {
        }

        public void AddAction(string displayName, IEnumerable<NPath> inputs, IEnumerable<NPath> outputs, Action run)
        {
            m_Actions.Add(new BuildAction(displayName, inputs.ToArray(), outputs.ToArray(), run));
        }

        public void AddCSharpAction<T>(CSharpActionArgs<T> args)
        {
            var context = new CSharpActionContext { Inputs = args.Inputs, Targets = args.Outputs };
            AddAction(args.DisplayName, args.Inputs, args.Outputs, () => args.Method(context, args.Argument));
        }

        public NPath[] AddShellCommandAction(ShellCommandArgs args)
        {
            var outputs = args.Outputs.Concat(args.OutputDirectories).ToArray();
            AddAction(args.DisplayName, args.Inputs, outputs, () =>
            {
                var commandLine = string.Join(" ", args.Arguments.Prepend(args.Command));
                var process = Process.Start("/bin/sh", new[] { "-c", commandLine });
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception($"{args.DisplayName} failed with exit code {process.ExitCode}: {commandLine}");
            });
            return outputs;
        }

        public NPath SetupCopyFile(NPath dst, NPath src)
        {
            AddAction($"Copying {dst}", new[] { src }, new[] { dst }, () => src.Copy(dst));
            return dst;
        }

        public void Run()
        {
            foreach (var action in m_Actions)
            {
                Console.WriteLine(action.DisplayName);
                foreach (var output in action.Outputs)
                    output.EnsureParentDirectoryExists();
                action.Run();
            }
        }
    }

    public static class TextFile
    {
        public static NPath Setup(NPath path, string text, string actionName = null)
        {
            Backend.Current.AddAction(actionName ?? $"Writing {path}", Array.Empty<NPath>(), new[] { path }, () => path.WriteAllText(text));
            return path;
        }
    }
}

namespace Bee.Tools
{
    public class CopyTool
    {
        static readonly CopyTool s_Instance = new();

        public static CopyTool Instance() => s_Instance;

        public NPath Setup(NPath dst, NPath src) => Backend.Current.SetupCopyFile(dst, src);
    }
}

namespace Bee.Serialization
{
    public class ObjectsFromDisk
    {
        static readonly JsonSerializerOptions s_Options = new() { Converters = { new JsonStringEnumConverter() } };
        readonly JsonObject m_Objects;

        public ObjectsFromDisk(NPath file)
        {
            m_Objects = JsonNode.Parse(file.ReadAllText()).AsObject();
        }

        public T Get<T>() where T : class => m_Objects[typeof(T).Name]?.Deserialize<T>(s_Options);
    }
}

namespace Bee.NativeProgramSupport
{
    public class Architecture
    {
        public string DisplayName { get; init; }
    }

    public abstract class Sdk
    {
    }

    public class ToolChain
    {
        public Architecture Architecture { get; init; }
        public Sdk Sdk { get; init; }
    }

    public class BuiltNativeProgram
    {
        public NPath Path { get; init; }
    }

    public class NativeProgramSources : List<NPath>
    {
        public IEnumerable<NPath> ForAny() => this;
    }

    public record NativeProgram(NativeProgramSources Sources);
}

namespace Bee.Toolchain.Xcode
{
    public class XcodeSdk : Sdk
    {
    }

    public static class Lipo
    {
        public static NPath Setup(XcodeSdk sdk, NPath[] inputs)
        {
            NPath output = $"{inputs[0].Parent.Parent}/lipo/{inputs[0].FileName}";
            var args = new ShellCommandArgs
            {
                Name = "Lipo",
                DisplayName = $"Merging architectures into {output}",
                Command = "lipo",
                Arguments = { "-create", "-output", output.InQuotes() },
                Inputs = { inputs },
                Outputs = { output }
            };
            args.Arguments.AddRange(inputs.Select(i => i.InQuotes()));
            Backend.Current.AddShellCommandAction(args);
            return output;
        }
    }
}
