/*
 * Parses the command-line arguments into a bridge configuration, rejects it unless client id,
 * token and project path are all non-empty, then runs a bridge server and returns 0. Missing
 * settings or any exception give exit code 1.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Text.Json;

namespace DalteDex.Bridge;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            var cfg = BridgeConfig.Parse(args);
            if (string.IsNullOrEmpty(cfg.ClientId)) { Console.Error.WriteLine("Error: PELTATEC_CLIENT_ID required"); return 1; }
            if (string.IsNullOrEmpty(cfg.Token)) { Console.Error.WriteLine("Error: PELTATEC_TOKEN required"); return 1; }
            if (string.IsNullOrEmpty(cfg.ProjectPath)) { Console.Error.WriteLine("Error: PROJECT_PATH required"); return 1; }

            // Disposed once RunAsync returns or throws.
            using var server = new BridgeServer(cfg);
            await server.RunAsync();
            return 0;
        }
        catch (Exception e) { Console.Error.WriteLine($"Fatal: {e.Message}"); return 1; }
    }
}
