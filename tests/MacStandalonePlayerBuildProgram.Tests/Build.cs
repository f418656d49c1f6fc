/*
 * Runs the build program in-process the way the editor starts it, so tests can inspect its exit
 * code, output and files. Run prepares a request file and then calls Rerun, which calls
 * Program.Main and captures everything the program writes to the console. Rerun can be called
 * again on the same request to test repeated builds. The path helpers resolve names against the
 * destination.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using Claunia.PropertyList;
using Xunit;

// The tests share the static build backend, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MacStandalonePlayerBuildProgram.Tests
{
    /// <summary>
    /// Starts the build program as the editor does, on a request from stubs/requests whose destination is moved
    /// into a new temporary folder.
    /// </summary>
    public class Build
    {
        /// <summary>
        /// Computed once, then made the current directory on every Run, so the relative stub paths
        /// resolve from the project folder.
        /// </summary>
        static readonly string s_Root = FindRoot();

        public int ExitCode { get; private set; }
        public string Output { get; private set; }
        public string Destination { get; private set; }

        static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            // This walks up from the test binaries to the first folder that holds the csproj. If
            // no ancestor holds it, GetDirectoryName returns null at the root and Path.Combine
            // throws.
            while (!File.Exists(Path.Combine(dir, "MacStandalonePlayerBuildProgram.csproj")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static Build Run(string request, Action<JsonObject, JsonObject> edit = null)
        {
            Directory.SetCurrentDirectory(s_Root);
            var json = JsonNode.Parse(File.ReadAllText($"stubs/requests/{request}.json")).AsObject();
            var player = json["PlayerBuildConfig"].AsObject();
            var folder = Directory.CreateTempSubdirectory().FullName;
            // Only the last path segment is kept; for example, "/x/Builds/Game.app" becomes
            // "<temp>/Game.app".
            player["DestinationPath"] = $"{folder}/{Path.GetFileName((string)player["DestinationPath"])}";
            // Edits run after the destination is rewritten, so an edit can still change it
            // further. player.Parent reaches the request root.
            edit?.Invoke(player, json["MacPlayerBuildConfig"].AsObject());
            // The request is saved beside the destination, which is where RequestPath looks for
            // it.
            var requestPath = $"{folder}/request.json";
            File.WriteAllText(requestPath, json.ToJsonString());
            return Rerun(requestPath, (string)player["DestinationPath"]);
        }

        public static Build Rerun(string requestPath, string destination)
        {
            var output = new StringWriter();
            // Stdout and stderr both go to one writer, so Output keeps their messages in the order
            // they were written.
            var (stdout, stderr) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(output);
            try
            {
                var exitCode = global::Program.Main(new[] { requestPath });
                return new Build { ExitCode = exitCode, Output = output.ToString(), Destination = destination };
            }
            finally
            {
                // The console is restored in finally, so an exception thrown by Main does not
                // leave later tests writing into a dead writer.
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }

        /// <summary>
        /// This is only right for builds made by Run, which saves the request beside the
        /// destination.
        /// </summary>
        public string RequestPath => $"{Path.GetDirectoryName(Destination)}/request.json";

        public string PathOf(string relativePath) => $"{Destination}/{relativePath}";

        /// <summary>
        /// Either a file or a folder counts, because bundles and frameworks are folders.
        /// </summary>
        public bool Exists(string relativePath) => File.Exists(PathOf(relativePath)) || Directory.Exists(PathOf(relativePath));

        /// <summary>
        /// The parser reads any plist format from the file. The cast fails if the root is not a
        /// dictionary.
        /// </summary>
        public NSDictionary Plist(string relativePath) => (NSDictionary)PropertyListParser.Parse(new FileInfo(PathOf(relativePath)));
    }
}
