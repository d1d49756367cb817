// Stand-in for the AI service (a large language model behind a server) that the player's AI client
// calls; the model is not rebuilt. Start: dotnet run --project stubs/AiService [-- port]; the port
// defaults to the one of AiServiceUrl in PlayScript/playersettings.json.
namespace AiServiceStandIn;

public static class Program
{
    private const int DefaultPort = 5077;

    public static async Task Main(string[] args)
    {
        await using var server = await AiServer.StartAsync(args.Length > 0 ? int.Parse(args[0]) : DefaultPort);
        Console.WriteLine($"AI service stand-in on {server.Url}");
        await server.WaitForShutdownAsync();
    }
}
