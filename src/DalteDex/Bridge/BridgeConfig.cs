/*
 * Builds the bridge's settings from command-line arguments of the form --key=value, then fills
 * fields that are still empty from environment variables. Parse walks the arguments and hands each
 * key and value to ApplyArg; the environment fallbacks run only after every argument is read, so a
 * non-empty argument takes precedence over the environment.
 */
using System;

namespace DalteDex.Bridge;

public sealed class BridgeConfig
{
    public string ServerUrl { get; set; } = "wss://agent.relay.example";
    public string ClientId { get; set; } = "";
    public string Token { get; set; } = "";
    public string ProjectPath { get; set; } = "";
    public int LocalPort { get; set; } = 9090;
    public string Mode { get; set; } = "proxy";
    public int ParentPid { get; set; } = 0;
    /// <summary>
    /// The comparison is exact and case-sensitive, so any Mode other than "sibling", including the
    /// default "proxy", yields an empty string.
    /// </summary>
    public string Role => Mode == "sibling" ? ":bridge" : "";

    public static BridgeConfig Parse(string[] args)
    {
        var config = new BridgeConfig();
        foreach (var arg in args)
        {
            // Arguments without the leading dashes or without an equals sign are skipped silently;
            // if a key repeats, the last occurrence wins.
            if (arg.StartsWith("--"))
            {
                var eqIdx = arg.IndexOf('=');
                if (eqIdx >= 0)
                {
                    // The key is the text between the dashes and the first '=', so "--port=8080"
                    // gives key "port" and value "8080", and a value may itself contain '='.
                    var key = arg.Substring(2, eqIdx - 2);
                    var val = arg.Substring(eqIdx + 1);
                    ApplyArg(config, key, val);
                }
            }
        }
        // The server fallback applies only while ServerUrl still equals the built-in default, so
        // passing --server with that exact default value still lets PELTATEC_SERVER override it.
        if (config.ServerUrl == "wss://agent.relay.example" &&
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELTATEC_SERVER")))
            config.ServerUrl = Environment.GetEnvironmentVariable("PELTATEC_SERVER")!;
        // An empty value counts the same as an unset one, so passing "--client-id=" still lets the
        // environment supply a value.
        if (string.IsNullOrEmpty(config.ClientId) &&
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELTATEC_CLIENT_ID")))
            config.ClientId = Environment.GetEnvironmentVariable("PELTATEC_CLIENT_ID")!;
        if (string.IsNullOrEmpty(config.Token) &&
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELTATEC_TOKEN")))
            config.Token = Environment.GetEnvironmentVariable("PELTATEC_TOKEN")!;
        if (string.IsNullOrEmpty(config.ProjectPath) &&
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROJECT_PATH")))
            config.ProjectPath = Environment.GetEnvironmentVariable("PROJECT_PATH")!;
        return config;
    }

    private static void ApplyArg(BridgeConfig config, string key, string val)
    {
        // Unknown keys match no case and are ignored.
        switch (key)
        {
            case "server": config.ServerUrl = val; break;
            case "client-id": config.ClientId = val; break;
            case "token": config.Token = val; break;
            case "project": config.ProjectPath = val; break;
            // int.Parse throws FormatException for non-numeric input such as "--port=abc", which
            // aborts Parse.
            case "port": config.LocalPort = int.Parse(val); break;
            case "mode": config.Mode = val; break;
            case "parent-pid": config.ParentPid = int.Parse(val); break;
        }
    }
}
