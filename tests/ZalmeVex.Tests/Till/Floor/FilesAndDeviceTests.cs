/*
 * Exercises the till's file and device helpers with no real hardware. FileBrowsing runs over a
 * temporary folder, and UsbSticks over a scripted CommandRunner fed canned lsblk JSON. The fiscal
 * check, cash service and desk run over stub and unconfigured devices, a service cash movement is
 * followed into the waiter's expected settlement through TillHost, and the user manual's sections
 * and search are checked. Each test instance gets its own folder, deleted in Dispose.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Data.Reports;
using ZalmeVex.Devices.Fiscal;
using ZalmeVex.Tests.Till.Admin;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Floor;

/// <summary>The file chooser's list and USB sticks, the fiscal device's check and desk, and the manual's search.</summary>
/// <remarks>In the collection of the tests that set ZALMEVEX_ROOT, as the manual writes its page there.</remarks>
[Collection(nameof(TillServicesTests))]
public sealed class FilesAndDeviceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zv-files-").FullName;

    public void Dispose()
    {
        // An IOException is swallowed so a file still held open does not fail the run; the folder
        // is then left behind.
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void Browsing_ListsFoldersFirstAndOnlyTheKindsFiles_AndStopsAtTheRoot()
    {
        var pictures = Directory.CreateDirectory(Path.Combine(_folder, "Слики")).FullName;
        // The dot-folder and the .txt file must both be left out of the picture listing, while the
        // upper-case PNG extension still matches.
        Directory.CreateDirectory(Path.Combine(_folder, ".скриена"));
        File.WriteAllText(Path.Combine(_folder, "тераса.PNG"), "x");
        File.WriteAllText(Path.Combine(_folder, "белешки.txt"), "x");

        var entries = FileBrowsing.List(_folder, FileBrowsing.Pictures, foldersOnly: false);
        Assert.Equal(["Слики", "тераса.PNG"], entries.Select(e => e.Name));
        Assert.True(entries[0].IsFolder);
        // With no kinds and foldersOnly set, only the visible folder remains.
        Assert.Equal(["Слики"], FileBrowsing.List(_folder, [], foldersOnly: true).Select(e => e.Name));
        // A missing folder throws rather than listing nothing.
        Assert.Throws<InvalidOperationException>(() => FileBrowsing.List(Path.Combine(_folder, "нема"), [], false));

        Assert.Equal(_folder, FileBrowsing.Up(pictures, _folder));
        // At the root, Up returns null, so browsing cannot climb above the folder it was opened
        // on.
        Assert.Null(FileBrowsing.Up(_folder, _folder));
        Assert.Equal("USB › Слики", FileBrowsing.Trail("USB", _folder, pictures));
        // SaveName trims the typed name and appends the extension; a name with a slash gets no
        // Name at all.
        Assert.Equal(("promet.csv", null), FileBrowsing.SaveName(" promet ", ".csv"));
        Assert.Null(FileBrowsing.SaveName("a/b", ".csv").Name);
    }

    [Fact]
    public async Task Sticks_AreListedFromLsblk_MountedOnTouch_AndReleased()
    {
        const string lsblk = """
            {"blockdevices":[{"name":"sdb","path":"/dev/sdb","rm":true,"tran":"usb","type":"disk","mountpoints":[null],"fstype":null,"size":"14.9G",
              "children":[{"name":"sdb1","path":"/dev/sdb1","rm":true,"type":"part","mountpoints":[null],"label":"PRODAZBA","fstype":"exfat","size":"14.9G"}]},
             {"name":"sda","path":"/dev/sda","rm":false,"tran":"sata","type":"disk","mountpoints":["/"],"fstype":"ext4","size":"238G"}]}
            """;
        var ran = new List<string>();
        // The runner logs each command line. It answers lsblk with the JSON above, a call whose
        // first argument is mount with a line naming the device and the temp folder, and anything
        // else with empty success.
        var sticks = new UsbSticks(new CommandRunner((program, arguments, _) =>
        {
            ran.Add(program + " " + string.Join(' ', arguments));
            return Task.FromResult(program == "lsblk" ? new CommandResult(0, lsblk, "")
                : arguments[0] == "mount" ? new CommandResult(0, $"Mounted {arguments[2]} at {_folder}.\n", "")
                : new CommandResult(0, "", ""));
        }));

        var stick = Assert.Single(await sticks.ListAsync());
        // Only the removable USB partition is listed, not its parent disk or the SATA disk. It has
        // no mount point yet, and its size appears in the title with a decimal comma.
        Assert.Equal(("/dev/sdb1", "PRODAZBA", "USB: PRODAZBA (14,9 GB)", (string?)null),
            (stick.Device, stick.Name, stick.Title, stick.MountPoint));
        // The mount point comes from the mount output, and the stick is then counted as mounted
        // here.
        Assert.Equal(_folder, await sticks.MountAsync(stick));
        Assert.Single(sticks.MountedHere);
        // A null from ReleaseAsync, with MountedHere emptied and the unmount command logged, is
        // the success path.
        Assert.Null(await sticks.ReleaseAsync());
        Assert.Empty(sticks.MountedHere);
        Assert.Contains("udisksctl unmount -b /dev/sdb1 --no-user-interaction", ran);
    }

    [Fact]
    public async Task FiscalCheck_SeesTheStubReady_AndAMissingDeviceAsAProblem()
    {
        var check = new FiscalDeviceCheck(new StubFiscalDevice());
        // Null means ready. A problem comes back as text carrying the device's own reason and is
        // also kept in Problem.
        Assert.Null(await check.CheckAsync());
        var missing = new FiscalDeviceCheck(new UnconfiguredFiscalDevice("нема порта"));
        Assert.Contains("нема порта", await missing.CheckAsync());
        Assert.NotNull(missing.Problem);
    }

    [Fact]
    public async Task FiscalDesk_RunsACashInAndReportsTheStubReady()
    {
        var device = new StubFiscalDevice();
        var cash = new FiscalCashService(device);
        Assert.True(await cash.CashInOutAsync(Money.FromDecimal(1500)));
        // The cash-in raises the stub's drawer by the same 1500.
        Assert.Equal(Money.FromDecimal(1500), device.CashInDrawer);

        var check = new FiscalDeviceCheck(device);
        var desk = new FiscalDeviceDesk(cash, device, Dialogs.AnswerYes(), check);
        var status = await desk.StatusAsync();
        Assert.True(status.Good);
        Assert.False(status.ReceiptIsOpen);
        Assert.Equal("Фиоката е отворена.", await desk.OpenDrawerAsync());
        // An unconfigured device makes the cash movement return false.
        Assert.False(await new FiscalCashService(new UnconfiguredFiscalDevice("x")).CashInOutAsync(Money.FromDecimal(10)));
    }

    [Fact]
    public Task ServiceMoney_CountsInTheWaitersCashSettlement() => TillHost.RunAsync(async sp =>
    {
        // A negative amount takes money out. The trailing 1 matches the first argument of
        // ExpectedAsync below, tying the movement to that settlement.
        Assert.True(await sp.GetRequiredService<FiscalCashService>().CashInOutAsync(Money.FromDecimal(-300), 1));

        var day = await sp.GetRequiredService<TradingDay>().TodayAsync();
        var expected = await sp.GetRequiredService<CashSettlementService>().ExpectedAsync(1, day);
        Assert.Equal(Money.FromDecimal(-300), expected.DrawerMovements);
    });

    [Fact]
    public void Manual_FindsASectionByAWordOfItsText()
    {
        var before = Environment.GetEnvironmentVariable("ZALMEVEX_ROOT");
        // Prepare writes the manual page under ZALMEVEX_ROOT, so the variable points at this
        // test's folder until finally restores it.
        Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", _folder);
        try
        {
            var manual = UserManual.Prepare(ManualKind.User);
            Assert.True(File.Exists(manual.PagePath));
            // Section ids are unique: the distinct count equals the section count.
            Assert.Equal(manual.Sections.Count, manual.Sections.Select(s => s.Id).Distinct().Count());
            var found = manual.Sections.Where(s => UserManual.Matches(s, "кусурот")).ToList();
            Assert.Equal("Наплата", Assert.Single(found).Title);
            Assert.Contains(manual.Sections, s => s.Title == "Сала" && s.Level == 2);
            // A blank query matches every section.
            Assert.All(manual.Sections, s => Assert.True(UserManual.Matches(s, " ")));
            Assert.Equal("Брз почеток", UserManual.Prepare(ManualKind.QuickStart).Sections[0].Title);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", before);
        }
    }
}
