// Stand-in for the outside ERP server that 006_ZalmeVexErp talks to (see ErpStub.cs).
// dotnet run --project stubs/Erp -- --urls http://127.0.0.1:5080 --Key ABCD-EFGH-JKMN [--Data erp-stub.json]
ZalmeVex.Stubs.Erp.ErpStub.Create(args).Run();
