/*
 * A dialog for editing the till's local invoice header, which closes with an updated InvoiceHeader
 * or with null on cancel. The constructor fills the text boxes and logo state from the existing
 * header, or from a fresh one. It then builds the form, the logo buttons, a message line and the
 * save and cancel buttons. Choosing a logo reads the picked file, checks its size and that it
 * decodes as an image, and keeps it as Base64. Save, reached by the button or by F12, validates
 * the trimmed fields and either shows the problem and stays open or closes with a modified copy of
 * the old header.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Application;
using ZalmeVex.Till;
using SkiaSharp;
using System;
using System.Threading.Tasks;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// The till's own invoice header, used when Stratus sends none: company name, tax number,
/// payment term in days, header and footer lines and an optional logo.
/// </summary>
public sealed class LocalInvoiceHeaderDialog : Dialog<InvoiceHeader>
{
    /// <summary>The existing header; fields the dialog doesn't edit are carried over on save.</summary>
    private readonly InvoiceHeader _was;
    private readonly TextBox _name = Box();
    private readonly TextBox _edb = Box();
    private readonly TextBox _days = Box();
    private readonly TextBox _header = Lines(130);
    private readonly TextBox _footer = Lines(70);
    private readonly TextBlock _logoState = new()
    {
        FontSize = 14,
        Foreground = Ui.Muted,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    private readonly TextBlock _message = new()
    {
        FontSize = 14,
        Foreground = Ui.Red,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 0)
    };
    /// <summary>
    /// Holds the pending logo and its file name. They start from the old header, are replaced by
    /// ChooseLogoAsync, are emptied by "Без лого", and are written back only on Save.
    /// </summary>
    private string _logo;
    private string _logoName;

    public LocalInvoiceHeaderDialog(InvoiceHeader was) : base(700)
    {
        _was = was ?? new InvoiceHeader();
        _logo = _was.LogoBase64;
        _logoName = _was.LogoName;
        _name.Text = _was.CompanyName;
        _edb.Text = _was.CompanyEdb;
        // A stored term of zero or less shows as the default: DaysValue 0 gives "15", while 30
        // gives "30".
        _days.Text = _was.DaysValue > 0 ? $"{_was.DaysValue}" : "15";
        _header.Text = _was.HeaderText;
        _footer.Text = _was.FooterText;

        var caption = Caption("Заглавие на касата за фактури", 19);
        var note = new TextBlock
        {
            Text = "Се користи кога касата нема заглавие од Stratus. Фактурите се нумерираат „001/2026“, „002/2026“…",
            FontSize = 13,
            Foreground = Ui.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 6)
        };

        // The name column takes a 2* share and the EDB and days columns take 1* each, with
        // 12-pixel spacers at columns 1 and 3. This gives the name half the remaining width. The
        // header, footer and logo rows span all five columns.
        var form = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,12,*,12,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
        };
        Place(form, "Назив на фирмата *", _name, 0, 0);
        Place(form, "ЕДБ *", _edb, 0, 2);
        Place(form, "Рок (денови)", _days, 0, 4);
        Place(form, "Заглавие * — адреса, ЕДБ, жиро-сметка, банка (секое во свој ред)", _header, 1, 0, 5);
        Place(form, "Подножје — по желба", _footer, 2, 0, 5);

        var pick = new Tap("Избери лого…") { Width = 170, Height = 46 };
        pick.Click += async (_, _) => await ChooseLogoAsync();
        var clear = new Tap("Без лого") { Width = 130, Height = 46 };
        // Emptying both fields makes ShowLogo read "Без лого.", and Save then stores the empty
        // strings.
        clear.Click += (_, _) => { _logo = _logoName = string.Empty; ShowLogo(); };
        var draft = new Tap("Пополни нацрт") { Width = 170, Height = 46 };
        // Replaces whatever is in the header box with a draft built from the current, untrimmed
        // name and EDB text.
        draft.Click += (_, _) => _header.Text = LocalInvoiceHeader.Draft(_name.Text ?? string.Empty, _edb.Text ?? string.Empty);

        var logoLine = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The buttons dock left in order. The logo state, added last, fills the remaining width,
        // where ellipsis trimming and its tooltip handle long file names.
        foreach (var tap in new[] { pick, clear, draft })
        {
            tap.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(tap, Dock.Left);
            logoLine.Children.Add(tap);
        }
        logoLine.Children.Add(_logoState);
        Grid.SetRow(logoLine, 3);
        Grid.SetColumnSpan(logoLine, 5);
        form.Children.Add(logoLine);

        var ok = new Tap("Зачувај", "F12", TapKind.Execute, null, 17) { Width = 190, Height = 58 };
        ok.Click += (_, _) => Save();
        var cancel = new Tap("Откажи", "Esc", default, null, 17) { Width = 170, Height = 58 };
        cancel.Click += (_, _) => Close(null);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        var stack = new StackPanel();
        stack.Children.Add(caption);
        stack.Children.Add(note);
        stack.Children.Add(form);
        stack.Children.Add(_message);
        stack.Children.Add(buttons);
        Child = stack;

        ShowLogo();
        // Focus is posted to the dispatcher so that it runs after the dialog is attached, when the
        // name box can take it.
        AttachedToVisualTree += (_, _) => global::Avalonia.Threading.Dispatcher.UIThread.Post(() => _name.Focus());
    }

    /// <summary>F12 saves; every other key goes to the base dialog.</summary>
    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Returning true marks F12 as handled, so the base dialog never sees it.
        if (key == Key.F12)
        {
            Save();
            return true;
        }
        return base.OnKey(key, modifiers);
    }

    private static TextBox Box() => new()
    {
        FontSize = 17,
        Height = 44,
        VerticalContentAlignment = VerticalAlignment.Center
    };

    private static TextBox Lines(double height) => new()
    {
        FontSize = 15,
        Height = height,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap
    };

    private static void Place(Grid grid, string label, Control box, int row, int column, int span = 1)
    {
        var panel = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = Ui.Muted });
        panel.Children.Add(box);
        Grid.SetRow(panel, row);
        Grid.SetColumn(panel, column);
        Grid.SetColumnSpan(panel, span);
        grid.Children.Add(panel);
    }

    private void ShowLogo()
    {
        // A logo named "logo.png" shows "Лого: logo.png", a logo with an empty name shows "Лого:
        // избрано", and an empty logo shows "Без лого.".
        _logoState.Text = _logo.Length > 0 ? "Лого: " + (_logoName.Length > 0 ? _logoName : "избрано") : "Без лого.";
        ToolTip.SetTip(_logoState, _logoState.Text);
    }

    private async Task ChooseLogoAsync()
    {
        // A null choice means the picker was cancelled, and the current logo stays unchanged. The
        // choice is disposed when the method ends.
        await using var choice = await FileChooser.OpenFileAsync("Лого за фактура", FileKind.StillPictures, FileChooser.PicturePlaces);
        if (choice is null)
            return;
        try
        {
            var data = await System.IO.File.ReadAllBytesAsync(choice.Path);
            // 1048576 bytes is 1 MB. A larger file only sets the message and keeps the previous
            // logo.
            if (data.Length > 1048576)
            {
                _message.Text = "Логото е поголемо од 1 MB — изберете помала слика.";
                return;
            }
            // The data is decoded only to prove SkiaSharp can read it. The decoded image is
            // disposed right away, and the original encoded bytes are what get stored.
            using (var decode = SKImage.FromEncodedData(data))
                if (decode is null)
                {
                    _message.Text = "Оваа датотека не е слика што може да се отпечати (PNG или JPG).";
                    return;
                }
            _logo = Convert.ToBase64String(data);
            _logoName = System.IO.Path.GetFileName(choice.Path);
            _message.Text = string.Empty;
            ShowLogo();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are reported in the message line. Other exceptions leave
            // this method uncaught.
            _message.Text = "Сликата не може да се прочита: " + ex.Message;
        }
    }

    private void Save()
    {
        // Every field is trimmed both for validation and for the stored values, so "  Firma " is
        // saved as "Firma".
        static string Text(TextBox box) => (box.Text ?? string.Empty).Trim();
        var problem = LocalInvoiceHeader.Problem(Text(_name), Text(_edb), Text(_header), Text(_days));
        if (problem is not null)
        {
            _message.Text = problem;
            return;
        }
        // The parse result is discarded, so a days text that fails to parse stores 0.
        _ = int.TryParse(Text(_days), out var days);
        // The with expression copies _was and changes only the listed properties, so the other
        // fields survive. The document type is fixed, and IsLocal marks the header as the till's
        // own.
        Close(_was with
        {
            DocTypeName = "Фактура",
            CompanyName = Text(_name),
            CompanyEdb = CustomerRules.Edb(Text(_edb)),
            HeaderText = Text(_header),
            FooterText = Text(_footer),
            DaysValue = days,
            LogoBase64 = _logo,
            LogoName = _logoName,
            IsLocal = true
        });
    }
}
