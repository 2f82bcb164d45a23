using System.Collections.Generic;

namespace DrareRa.Clients;

/// <summary>One MCP server as a client config declares it: command, arguments, environment.</summary>
public sealed class ServerEntry
{
    public string Name { get; set; }
    public string Command { get; set; }
    public IList<string> Args { get; set; } = new List<string>();
    /// <summary>In the order the variables were added, which is the order they are written.</summary>
    public IList<KeyValuePair<string, string>> Env { get; } = new List<KeyValuePair<string, string>>();

    public ServerEntry WithEnv(string name, string value)
    {
        Env.Add(new KeyValuePair<string, string>(name, value));
        return this;
    }
}
