/*
 * Points the user profile at a temporary home and runs client setup there against one TOML and one
 * JSON client config. Configure must add the bridge's entries and remove must take them out again.
 * Everything else in each file must survive, as text in TOML or as values in JSON. Other tests
 * check refusals for unparseable files and for a missing bridge executable, and that the built
 * add-in folder resolves the bridge beside itself. The last two check rules of the JSON library:
 * malformed text fails with its position, and writing keeps order, raw numbers and escapes.
 */
using System.Reflection;
using DrareRa.Clients;
using DrareRa.Json;
using DrareRa.Profiles;
using Xunit;

namespace PelveRio.Tests.Bridge
{
    /// <summary>
    /// These tests change process-wide environment variables, so this collection runs its tests one
    /// at a time.
    /// </summary>
    [CollectionDefinition("UserProfile", DisableParallelization = true)]
    public class UserProfileCollection { }

    /// <summary>Client setup in a temporary home folder (USERPROFILE, APPDATA, LOCALAPPDATA point into it).</summary>
    [Collection("UserProfile")]
    public class ClientSetupTests : IDisposable
    {
        /// <summary>
        /// These are saved in the constructor and restored in Dispose, so other tests see the
        /// original values.
        /// </summary>
        private static readonly string[] Vars = { "USERPROFILE", "APPDATA", "LOCALAPPDATA", "CODEX_HOME" };
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly string _home = BridgeRun.NewTempDir();
        private readonly string _bridge = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drarera-bridge.exe");
        private readonly List<string> _log = new List<string>();

        /// <summary>
        /// A TOML config with a comment, a plain key, a table, a foreign MCP server and a dotted
        /// table header, all of which setup must leave in place.
        /// </summary>
        private const string CodexText = "# mine\nmodel = \"o3\"\n\n[features]\nweb = true\n\n[mcp_servers.other]\ncommand = \"x\"\n\n"
                                         + "[tui.model_availability_nux]\nseen = 1\n";
        /// <summary>
        /// The key order and the 1.50 number check that the JSON round trip keeps raw text; other
        /// is a foreign server that setup must keep.
        /// </summary>
        private const string CursorText = "{\n  \"theme\": \"dark\",\n  \"n\": 1.50,\n  \"mcpServers\": {\"other\": {\"command\": \"y\"}}\n}";

        public ClientSetupTests()
        {
            foreach (var v in Vars) _saved[v] = Environment.GetEnvironmentVariable(v);
            // Only USERPROFILE is set, and the other three are cleared, so setup has to derive its
            // folders from the temporary home.
            Environment.SetEnvironmentVariable("USERPROFILE", _home);
            Environment.SetEnvironmentVariable("APPDATA", null);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", null);
            Environment.SetEnvironmentVariable("CODEX_HOME", null);
        }

        public void Dispose()
        {
            foreach (var kv in _saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        }

        private string Put(string relative, string text)
        {
            string path = Path.Combine(_home, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ConfiguresAndRemovesEntriesKeepingTheRestOfEachFile()
        {
            string codex = Put(".codex/config.toml", CodexText);
            string cursor = Put(".cursor/mcp.json", CursorText);
            var p = ConnectorProfile.Revit;

            // Both config files exist under the home, so both clients are detected, in that order.
            Assert.Equal(new[] { "codex", "cursor" }, SetupCoordinator.DetectedClients(p, SetupMode.Pool).Select(o => o.Id));
            Assert.True(SetupCoordinator.Configure("codex", p, SetupMode.Pool, _log.Add, _bridge).Ok);
            Assert.True(SetupCoordinator.Configure("cursor", p, SetupMode.Pool, _log.Add, _bridge).Ok);

            Assert.StartsWith(CodexText, File.ReadAllText(codex));
            // Pool mode writes one entry per slot; slot c gets profile pilot, the default URL and
            // selector c.
            Assert.Contains("[mcp_servers.velmetix-pilot-c.env]\nVELMETIX_PROFILE = 'pilot'\nVELMETIX_PILOT_URL = 'http://localhost:7825/'\nVELMETIX_PILOT_SELECTOR = 'c'", File.ReadAllText(codex));
            var json = JsonValue.Parse(File.ReadAllText(cursor));
            Assert.Equal("b", json["mcpServers"]["velmetix-pilot-b"]["env"]["VELMETIX_PILOT_SELECTOR"].AsString);
            Assert.Equal(_bridge, json["mcpServers"]["velmetix-pilot-a"]["command"].AsString);
            // Writing the JSON file leaves a .bak copy beside it.
            Assert.True(File.Exists(cursor + ".bak"));
            Assert.All(SetupCoordinator.DetectedClients(p, SetupMode.Pool), o => Assert.True(o.IsConfigured));

            var removed = SetupCoordinator.RemoveFrom("codex", p, _log.Add);
            // Pool mode wrote slots a, b and c, hence 3 removed; the foreign server named other is
            // the 1 kept.
            Assert.StartsWith("Removed 3 velmetix-pilot entries from ChatGPT / Codex. Kept 1 other MCP server.", removed.Message);
            Assert.True(SetupCoordinator.RemoveFrom("cursor", p, _log.Add).Ok);
            // Removal can leave extra trailing newlines, so they are trimmed to one before the
            // comparison.
            Assert.Equal(CodexText, File.ReadAllText(codex).TrimEnd('\n') + "\n");
            // Both sides are reparsed and rewritten, so this compares member order and number text
            // but not whitespace.
            Assert.Equal(JsonValue.Parse(CursorText).ToJson(), JsonValue.Parse(File.ReadAllText(cursor)).ToJson());
        }

        [Fact]
        public void TomlWriterReplacesOwnEntriesAndKeepsForeignTables()
        {
            // Leftover entries for slots a and b, where a also has its env table; Single mode must
            // replace them.
            string stale = "[mcp_servers.velmetix-pilot-a]\ncommand = 'old'\n\n[mcp_servers.velmetix-pilot-a.env]\nVELMETIX_PROFILE = 'pilot'\n\n"
                           + "[mcp_servers.velmetix-pilot-b]\ncommand = 'old'\n";
            string codex = Put(".codex/config.toml", CodexText + "\n" + stale);

            var outcome = SetupCoordinator.Configure("codex", ConnectorProfile.Revit, SetupMode.Single, _log.Add, _bridge);

            Assert.True(outcome.Ok, outcome.Message);
            string text = File.ReadAllText(codex);
            Assert.StartsWith(CodexText, text);
            Assert.DoesNotContain("velmetix-pilot-a", text);
            Assert.Contains("[mcp_servers.velmetix-pilot]\ncommand = '" + _bridge + "'\nargs = []\nstartup_timeout_sec = 30\n", text);
            // The log counts one entry added, the two stale ones removed and one foreign server
            // kept.
            Assert.Contains(_log, l => l.Contains("ReplacedStale: +1 -2, kept 1"));
        }

        [Fact]
        public void AcceptsADateTimeWrittenWithASpace()
        {
            // A TOML date-time written with a space instead of T must parse and stay verbatim.
            string codex = Put(".codex/config.toml", "[history]\nsaved = 1979-05-27 07:32:00Z\n");

            var outcome = SetupCoordinator.Configure("codex", ConnectorProfile.Revit, SetupMode.Single, _log.Add, _bridge);

            Assert.True(outcome.Ok, outcome.Message);
            Assert.StartsWith("[history]\nsaved = 1979-05-27 07:32:00Z\n", File.ReadAllText(codex));
        }

        [Fact]
        public void RefusesConfigFilesThatDoNotParse()
        {
            string codex = Put(".codex/config.toml", "[features\nweb = true\n");
            string cursor = Put(".cursor/mcp.json", "{\"mcpServers\": {,}}");

            var toml = SetupCoordinator.Configure("codex", ConnectorProfile.Revit, SetupMode.Single, _log.Add, _bridge);
            var json = SetupCoordinator.Configure("cursor", ConnectorProfile.Revit, SetupMode.Single, _log.Add, _bridge);

            Assert.False(toml.Ok);
            Assert.StartsWith("Could not write ChatGPT / Codex's config: the existing config.toml does not parse", toml.Message);
            Assert.False(json.Ok);
            Assert.StartsWith("Could not write Cursor's config: the existing mcp.json does not parse", json.Message);
            Assert.Contains(_log, l => l.StartsWith("  Refused: the existing config.toml does not parse"));
            Assert.Contains(_log, l => l.StartsWith("  Refused: the existing mcp.json does not parse"));
            // A refused TOML file is left untouched, and no backup is made of the refused JSON
            // file.
            Assert.Equal("[features\nweb = true\n", File.ReadAllText(codex));
            Assert.False(File.Exists(cursor + ".bak"));
        }

        [Fact]
        public void RefusesToConfigureWithoutTheBridgeExecutable()
        {
            Put(".cursor/mcp.json", CursorText);
            var outcome = SetupCoordinator.Configure("cursor", ConnectorProfile.Revit, SetupMode.Single, _log.Add,
                Path.Combine(_home, "missing", "drarera-bridge.exe"));
            Assert.False(outcome.Ok);
            Assert.StartsWith("Could not find drarera-bridge.exe.", outcome.Message);
            // The missing executable is caught before any write, so the file keeps its text.
            Assert.Equal(CursorText, File.ReadAllText(Path.Combine(_home, ".cursor", "mcp.json")));
        }
    }

    public class BridgeBesideAddInTests
    {
        [Fact]
        public void AddInOutputsHoldTheBridgeThatSetupResolves()
        {
            // Starts from the folder the library was loaded from. Four levels up is the folder
            // that holds each project, and bin.Name selects the same-named output subfolder in
            // each one.
            var bin = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(BridgeExecutable).Assembly.CodeBase).LocalPath));
            string root = bin.Parent.Parent.Parent.Parent.FullName;
            string revit = Path.Combine(root, "002_PelveRio", "bin", bin.Name);
            Assert.True(File.Exists(Path.Combine(root, "003_PelveRio", "bin", bin.Name, BridgeExecutable.FileName)));

            // The add-in's own copy of the library, loaded from its folder, looks beside itself first.
            var resolve = Assembly.LoadFile(Path.Combine(revit, "DrareRa.dll")).GetType("DrareRa.Clients.BridgeExecutable").GetMethod("ResolveForConfig");
            // LoadFile loads the add-in's DrareRa.dll as a separate assembly even though the
            // test's own copy is already loaded, so the resolver runs from the add-in folder.
            Assert.Equal(Path.Combine(revit, BridgeExecutable.FileName), resolve.Invoke(null, null));
        }
    }

    public class JsonRuleTests
    {
        [Fact]
        public void ParserRejectsMalformedTextWithItsPlace()
        {
            var trailingComma = Assert.Throws<JsonException>(() => JsonValue.Parse("[1,]"));
            Assert.StartsWith("unexpected character ']'", trailingComma.Message);
            var unterminated = Assert.Throws<JsonException>(() => JsonValue.Parse("{\n  \"a\": \"x"));
            Assert.Equal(2, unterminated.Line);
            Assert.Equal(10, unterminated.Column);
            // Text after a complete value is rejected.
            Assert.Throws<JsonException>(() => JsonValue.Parse("{} x"));
        }

        [Fact]
        public void WriterKeepsMemberOrderRawNumbersAndEscapes()
        {
            // The z-before-a order, 1.50, -0e3 and the escaped quote, newline and control
            // character must all come back unchanged.
            const string text = "{\"z\":1.50,\"a\":[true,null,-0e3],\"s\":\"q\\\"\\n\\u0001\"}";
            Assert.Equal(text, JsonValue.Parse(text).ToJson());
        }
    }
}
