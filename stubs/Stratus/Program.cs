// STAND-IN for Stratus, the vendor's cloud back office that the till's StratusClient (008), TelemetryUploader,
// DesktopLicenceCheck and QrActivationClient talk to. It is not the real service: a small in-memory server
// that stores what the till uploads, imports and backs up and returns what it holds (with change cursors), and answers
// every licence, plan-lease, desktop-licence and QR-activation request with a refusal.
//
// Start:  dotnet run --project stubs/Stratus -- --urls http://127.0.0.1:5080
// Point the till at it (sys_setting rows): stratus.baseUrl = http://127.0.0.1:5080, stratus.apiKey = any
// non-empty key, network.allowHttp = 1, telemetry.baseUrl = http://127.0.0.1:5080/
// Seed it: POST /admin/{groups|products|barcodes|users|customers|priceRules|buttonImages|stock|guestPictures|
// qrOrders|backups} with a JSON array of rows in the wire format; PUT /admin/{modifiers|stations|invoiceHeader|
// update} with a JSON object; GET /admin/uploads/{entityType}, /admin/imports/{kind} and /admin/telemetry read
// back what the till sent.

ZalmeVex.Stubs.Stratus.StratusStub.Build(args).Run();
