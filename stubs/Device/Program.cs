// The device program: a stand-in for an Android device and a plain text renderer (README, "Run").
//   dotnet run --project stubs/Device -- --api http://127.0.0.1:5080 [--data DIR]
// --api: the server replacement the app talks to (its ApiBaseUrlOverride setting); --data: the app's data folder
// (default: a folder "alnovio-device" in the temp folder). Reads one command a line from stdin and prints the
// screen after each: tap N, type N TEXT, toggle N, pick N OPTION, back, menu, notifications, open N, action N NAME,
// alarms, fire N, work, push KEY=VALUE..., boot, broadcast ACTION, scan TEXT, photo, sign, probe NAME TEMP|press|battery N, answer BUTTON [TEXT],
// web [submit FORM [NAME=VALUE&...]], quit.
using System;
using System.IO;
using AlnoVio.Stubs.Device;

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

var api = Option("--api", null);
if (api == null)
{
    Console.Error.WriteLine("Usage: dotnet run --project stubs/Device -- --api http://127.0.0.1:PORT [--data DIR]");
    return 2;
}
var data = Option("--data", Path.Combine(Path.GetTempPath(), "alnovio-device"));

Console.WriteLine($"Device: app data in {Path.GetFullPath(data)}, server {api}. Starting the app...");
var device = DeviceHost.Start(api, data);
var started = device.Messages();
if (started.Length > 0)
    Console.WriteLine(started);
Console.WriteLine(device.Screen());

string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    var reply = device.Execute(line);
    if (!string.IsNullOrEmpty(reply))
        Console.WriteLine(reply);
    if (line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase))
        break;
    Console.WriteLine(device.Screen());
}
// The app's process ends as Android ends it, with the threads the app left running (a probe's reader).
Environment.Exit(0);
return 0;
