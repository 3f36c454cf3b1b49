/*
 * Shows a caller-supplied element in a borderless, rounded, shadowed modal window with Cancel and
 * confirm buttons, and reports whether the user confirmed. A flag captured by the button, keyboard
 * and close paths is the only result, and ShowDialog blocks until one of them closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SyncAnyFolder;

/// <summary>Modalne okno w klimacie aplikacji.</summary>
public static class StyledDialog
{
    /// <summary>
    /// Returns true only when the confirm button or Enter closed the window; Cancel, Escape or any
    /// other close leaves it false. The theme resources looked up here must exist in the
    /// application resources, or FindResource throws.
    /// </summary>
    public static bool Show(Window? owner, string title, UIElement body, string okText = "Zapisz")
    {
        bool confirmed = false;
        var win = new Window
        {
            Title = title, WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent,
            SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            MaxWidth = 720, FontFamily = new FontFamily("Segoe UI")
        };
        // An owner that is not visible is not used, so the window then stays centered on the
        // screen.
        if (owner != null && owner.IsVisible) { win.Owner = owner; win.WindowStartupLocation = WindowStartupLocation.CenterOwner; }

        var titleText = new TextBlock
        {
            Text = title, FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.FindResource("TextMain"), Margin = new Thickness(0, 0, 0, 12)
        };

        var cancelBtn = new Button { Content = L.T("btnCancel"), MinWidth = 96, Style = (Style)Application.Current.FindResource("SecondaryButton") };
        cancelBtn.Click += (_, _) => win.Close();

        var okBtn = new Button { Content = okText, MinWidth = 96, Style = (Style)Application.Current.FindResource("PrimaryButton"), Margin = new Thickness(8, 0, 0, 0) };
        okBtn.Click += (_, _) => { confirmed = true; win.Close(); };

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        buttons.Children.Add(cancelBtn);
        buttons.Children.Add(okBtn);

        var stack = new StackPanel { MinWidth = 420, MaxWidth = 620 };
        stack.Children.Add(titleText);
        // Tall content scrolls past 480 units instead of growing the window, which otherwise sizes
        // itself to its content.
        stack.Children.Add(new ScrollViewer { Content = body, MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        stack.Children.Add(buttons);

        var card = new Border
        {
            Background = (Brush)Application.Current.FindResource("CardBg"), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(24), Margin = new Thickness(16),
            Effect = new DropShadowEffect { Color = Color.FromRgb(26, 43, 80), Opacity = 0.25, BlurRadius = 24, ShadowDepth = 4, Direction = 270 },
            Child = stack
        };
        win.Content = card;

        win.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) win.Close();
            // Enter confirms unless focus is in a multiline TextBox, where Enter is left to insert
            // a line break.
            if (e.Key == Key.Return && Keyboard.FocusedElement is not TextBox { AcceptsReturn: true })
            { confirmed = true; win.Close(); }
        };
        card.MouseLeftButtonDown += (_, e) =>
        {
            // Walks up from the clicked element, using the visual tree for visuals and the logical
            // tree for other nodes such as text runs. Dragging is skipped when a button or text
            // box is hit, so their clicks and text selection still work.
            if (e.OriginalSource is DependencyObject d)
            {
                DependencyObject? current = d;
                while (current != null)
                {
                    if (current is ButtonBase || current is TextBox) return;
                    current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                        ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
                }
            }
            // DragMove throws when the left button is no longer pressed, and that case is ignored.
            try { win.DragMove(); } catch { }
        };

        win.ShowDialog();
        return confirmed;
    }
}
