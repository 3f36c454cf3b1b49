/*
 * Builds a themed replacement for the system message box: a borderless card with an icon, title,
 * scrollable message and buttons chosen by a MessageBoxButton value, returning a MessageBoxResult.
 * A single result variable starts at the answer for a close without a choice and is overwritten by
 * a button click or Enter before the modal window closes. A system beep sounds just before the
 * window is shown.
 */
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SyncAnyFolder;

/// <summary>
/// Drop-in zamiennik MessageBox.Show w klimacie aplikacji (białe karty, okrągłe przyciski, motyw).
/// Pasuje do sygnatur: przeciążenia (text), (text,title), (text,title,buttons), (text,title,buttons,image).
/// Zwraca MessageBoxResult — kod stosuje te same stałe co przy systemowym MessageBox.
/// </summary>
public static class StyledMessageBox
{
    public static MessageBoxResult Show(string text) => Show(text, L.T("app"));
    public static MessageBoxResult Show(string text, string title) => Show(text, title, MessageBoxButton.OK, MessageBoxImage.None);
    /// <summary>
    /// A three-argument call binds to this overload rather than to the defaulted four-parameter
    /// method, since C# prefers a candidate that needs no optional arguments; both paths end in the
    /// same method.
    /// </summary>
    public static MessageBoxResult Show(string text, string title, MessageBoxButton buttons) => Show(text, title, buttons, MessageBoxImage.None);

    public static MessageBoxResult Show(string text, string title, MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None)
    {
        // Zamknięcie bez wyboru (Esc) = odpowiedź przecząca: Anuluj, jeśli jest, inaczej Nie / OK.
        var result = buttons switch
        {
            MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
            MessageBoxButton.YesNo => MessageBoxResult.No,
            _ => MessageBoxResult.OK
        };
        // Decides both which buttons appear and what Enter returns: Yes for YesNo and YesNoCancel,
        // OK for OK and OKCancel.
        var yesNo = buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel;

        var win = new Window
        {
            Title = title, WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent,
            SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            MaxWidth = 760, FontFamily = new FontFamily("Segoe UI")
        };
        var owner = Application.Current?.MainWindow;
        // The main window becomes the owner only while it is visible; otherwise the box centers on
        // the screen.
        if (owner != null && owner.IsVisible && owner != win)
        { win.Owner = owner; win.WindowStartupLocation = WindowStartupLocation.CenterOwner; }

        // Ikona: zaokrąglony kwadrat ze znakiem zależnie od typu
        var (glyph, circleBg) = icon switch
        {
            MessageBoxImage.Error or MessageBoxImage.Stop or MessageBoxImage.Hand => ("✕", "#FCE8EA"),
            MessageBoxImage.Warning or MessageBoxImage.Exclamation => ("!", "#FFF4E0"),
            MessageBoxImage.Question => ("?", "#ECEAFB"),
            MessageBoxImage.Information or MessageBoxImage.Asterisk => ("i", "#E6F0FB"),
            _ => ("i", "#ECEAFB")
        };
        // In WPF, Error, Stop and Hand share one enum value, as do Warning and Exclamation, and
        // Information and Asterisk, so the or-patterns group aliases. Question and Information get
        // the default foreground. None gets the same glyph as Information but the Question
        // background.
        var fg = icon switch
        {
            MessageBoxImage.Error or MessageBoxImage.Stop or MessageBoxImage.Hand => "#E31E36",
            MessageBoxImage.Warning or MessageBoxImage.Exclamation => "#D98E00",
            _ => "#6C63D2"
        };
        var iconBox = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(12),
            Background = (Brush)new BrushConverter().ConvertFromString(circleBg)!,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = glyph, FontSize = 19, FontWeight = FontWeights.Bold,
                Foreground = (Brush)new BrushConverter().ConvertFromString(fg)!,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };

        var titleText = new TextBlock
        {
            Text = title, FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.FindResource("TextMain"), Margin = new Thickness(0, 0, 0, 6)
        };
        var message = new TextBlock
        {
            Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.FindResource("TextMain"), LineHeight = 19, MaxWidth = 560
        };
        var scroll = new ScrollViewer { Content = message, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var buttonPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };

        // Each button stores its own result in the captured variable before closing, which
        // replaces the close-without-choice default. Buttons are appended left to right, each with
        // an 8-unit left gap.
        void AddBtn(string label, MessageBoxResult r, bool primary)
        {
            var btn = new Button
            {
                Content = label, MinWidth = 96, Style = (Style)Application.Current.FindResource(primary ? "PrimaryButton" : "SecondaryButton"),
                Margin = new Thickness(8, 0, 0, 0)
            };
            btn.Click += (_, _) => { result = r; win.Close(); };
            buttonPanel.Children.Add(btn);
        }

        // Resulting right-aligned order: YesNoCancel gives Cancel, No, Yes; YesNo gives No, Yes;
        // OKCancel gives Cancel, OK; OK gives OK alone. Only Yes or OK uses the primary style.
        if (buttons is MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel)
            AddBtn(L.T("btnCancel"), MessageBoxResult.Cancel, false);
        if (yesNo)
        {
            AddBtn(L.T("btnNo"), MessageBoxResult.No, false);
            AddBtn(L.T("btnYes"), MessageBoxResult.Yes, true);
        }
        else
        {
            AddBtn(L.T("btnOk"), MessageBoxResult.OK, true);
        }

        var textStack = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
        textStack.Children.Add(titleText);
        textStack.Children.Add(scroll);

        // ikona w lewym górnym rogu, tekst obok, przyciski w prawym dolnym (niezależnie od ikony)
        var top = new DockPanel();
        // The bottom-docked button panel is added to the outer DockPanel before the body because
        // the last child fills the remaining space. The same rule lets textStack fill the area
        // beside the left-docked icon.
        DockPanel.SetDock(buttonPanel, Dock.Bottom);
        var body = new DockPanel();
        DockPanel.SetDock(iconBox, Dock.Left);
        body.Children.Add(iconBox);
        body.Children.Add(textStack);
        top.Children.Add(buttonPanel);
        top.Children.Add(body);

        var card = new Border
        {
            Background = (Brush)Application.Current.FindResource("CardBg"), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(24), Margin = new Thickness(16), MinWidth = 380,
            Effect = new DropShadowEffect { Color = Color.FromRgb(26, 43, 80), Opacity = 0.25, BlurRadius = 24, ShadowDepth = 4, Direction = 270 },
            Child = top
        };
        win.Content = card;

        win.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) win.Close();
            // Enter always answers Yes or OK, even for YesNoCancel, regardless of which element
            // has focus. Escape only closes, which keeps the default result.
            if (e.Key == Key.Return) { result = yesNo ? MessageBoxResult.Yes : MessageBoxResult.OK; win.Close(); }
        };
        // The whole card drags the window, and DragMove exceptions raised when the button is
        // already released are ignored.
        card.MouseLeftButtonDown += (_, e) => { try { win.DragMove(); } catch { } };

        SystemSounds.Beep.Play();
        win.ShowDialog();
        return result;
    }
}
