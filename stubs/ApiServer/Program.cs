// Server replacement (stand-in for the account server the app talks to): the command-line start.
//   dotnet run --project stubs/ApiServer -- [--urls http://127.0.0.1:5080] [--data FILE] [--store DIR] [--key KEY] [--ntp-port 123]
// --data: the data file (default data.json beside the project); --store: where posted bodies and uploads are kept
// (default "store" beside the data file); --key: the JWT signing key (default random per start); --ntp-port: the
// UDP port NTP is answered on at 127.0.0.1 (default 123; 0 = none).
using AlnoVio.Stubs.ApiServer;

string Option(string name, string fallback)
{
    for (var i = 0; i < args.Length; i++)
    {
        if (args[i] == name && i + 1 < args.Length)
            return args[i + 1];
        if (args[i].StartsWith(name + "="))
            return args[i].Substring(name.Length + 1);
    }
    return fallback;
}

var dataFile = Path.GetFullPath(Option("--data", ApiServerHost.DefaultDataFile));
var storeDir = Option("--store", Path.Combine(Path.GetDirectoryName(dataFile), "store"));
var app = await ApiServerHost.StartAsync(Option("--urls", ApiServerHost.DefaultUrl), dataFile, storeDir,
    int.Parse(Option("--ntp-port", "123")), Option("--key", null));
foreach (var url in app.Urls)
    Console.WriteLine($"Server replacement listening on {url}");
await app.WaitForShutdownAsync();
