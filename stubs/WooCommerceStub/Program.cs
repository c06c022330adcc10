// Stand-in for the WooCommerce store REST API and the WhatsApp gateway, for development and tests:
// not the real servers. Starts it on 127.0.0.1 and waits for Ctrl+C (or SIGTERM).
//   dotnet run --project stubs/WooCommerceStub -- --port 8085 --key ck_test --secret cs_test --token wa_test
using System.Runtime.InteropServices;
using Welredex.Stubs;

var options = new Dictionary<string, string> { ["--port"] = "8085", ["--key"] = "ck_test", ["--secret"] = "cs_test", ["--token"] = "wa_test" };
for (var i = 0; i < args.Length; i += 2)
{
    if (!options.ContainsKey(args[i]) || i + 1 >= args.Length)
    {
        Console.Error.WriteLine("usage: WooCommerceStub [--port 8085] [--key ck_test] [--secret cs_test] [--token wa_test]");
        return 2;
    }
    options[args[i]] = args[i + 1];
}
if (!int.TryParse(options["--port"], out var port) || port is < 1 or > 65535)
{
    Console.Error.WriteLine($"not a port: {options["--port"]}");
    return 2;
}

await using var stub = WooCommerceStub.Start(port, options["--key"], options["--secret"], options["--token"]);
Console.WriteLine($"WooCommerce and WhatsApp stand-in listening on {stub.BaseUrl} (Ctrl+C stops it)");

var stopped = new TaskCompletionSource();
void Stop(PosixSignalContext signal) { signal.Cancel = true; stopped.TrySetResult(); }
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
await stopped.Task;
return 0;
