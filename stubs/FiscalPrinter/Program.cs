// STAND-IN: the fiscal printer (Accent FP-550 line, or the SY55 line with --model SY55) as
// 005_ZalmeVexDevices' TcpAccentTransport reaches it over the network. It plays the printer's
// side of the Accent framing on 127.0.0.1, keeps receipts, day totals, the cash register and the
// clock in memory, and writes what a real printer would print to a journal file.
// Start:  dotnet run --project stubs/FiscalPrinter -- [--port 9560] [--model PF550|SY55] [--journal fiscal-journal.txt]
// Till:   settings fiscal.kind=tcp, fiscal.port=127.0.0.1:9560, fiscal.model=PF550 (or SY55).
using ZalmeVex.Stubs.FiscalPrinter;

var port = 9560;
var model = "PF550";
var journal = "fiscal-journal.txt";
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--model": model = args[i + 1]; break;
        case "--journal": journal = args[i + 1]; break;
    }
}

await using var printer = new FiscalPrinterStub(journal, model);
printer.Start(port);
Console.WriteLine($"Fiscal printer stand-in ({model}) on 127.0.0.1:{printer.Port}, journal {Path.GetFullPath(journal)}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
