/*
 * A modal progress dialog shows messages and a bar fed from background work, and exposes a
 * cancellation token that the Cancel button or a close request triggers. RunUntil attaches a
 * continuation that sets _done and closes the window on the UI thread, then blocks in ShowDialog.
 * Until _done is set, every close request only cancels the token and is refused.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SyncAnyFolder;

/// <summary>Postępy w stylu przycisków — i pewny rollback: Cancel albo zamknięcie Xem, dopóki trwa migracja.</summary>
public partial class ProgressWindow : Window
{
    private bool _done;
    private double _lastPercent;

    public CancellationToken Token => _cts.Token;
    private readonly CancellationTokenSource _cts = new();

    public ProgressWindow(string title)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = L.T("pStarting");
        BtnCancel.Content = L.T("btnCancel");
        Loaded += (_, _) => StartShine();
        Closing += (_, e) => { if (!_done) { _cts.Cancel(); e.Cancel = true; } };
    }

    private void StartShine()
    {
        var move = new DoubleAnimation { From = -80, To = 560, Duration = TimeSpan.FromSeconds(1.6), RepeatBehavior = RepeatBehavior.Forever };
        ShineMove.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, move);
    }

    /// <summary>Thread-safe: raport z tła. Procent: 0–100 zdeterminowane; &lt;0 = "w toku" (pasek indeterminate).</summary>
    public void Report(string message, double percent = -1)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            MessageText.Text = message;
            // Before the first layout pass ActualWidth is 0, so 480 stands in for the track width.
            double trackW = Track.ActualWidth > 0 ? Track.ActualWidth : 480;
            if (percent < 0)
            {
                PercentText.Text = "";
                // Clearing the width animation with null lets the local Width assignment below
                // take effect; otherwise the running animation would keep overriding it.
                Fill.BeginAnimation(WidthProperty, null);
                Fill.Width = trackW;
                // Once pulsing, the animated opacity drops below 0.99, so repeated indeterminate
                // reports do not restart the pulse.
                if (Fill.Opacity > 0.99)
                    Fill.BeginAnimation(OpacityProperty, new DoubleAnimation(1.0, 0.45, TimeSpan.FromSeconds(0.8))
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                return;
            }
            Fill.BeginAnimation(OpacityProperty, null);
            Fill.Opacity = 1;
            PercentText.Text = $"{percent:F0}%";
            // With a 480-wide track, 25 percent gives a width of 120. A value lower than the
            // previous one jumps there instantly instead of easing backwards.
            var anim = new DoubleAnimation(trackW * Math.Clamp(percent, 0, 100) / 100, TimeSpan.FromMilliseconds(percent < _lastPercent ? 0 : 350))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            Fill.BeginAnimation(WidthProperty, anim);
            _lastPercent = percent;
        }));
    }

    /// <summary>Pokaż okno modalnie; zamknie się, gdy zadanie się zakończy.</summary>
    public void RunUntil(Task task)
    {
        task.ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() => { _done = true; Close(); })));
        ShowDialog();
        // obsłuż wyjątki zadania, żeby nie pojawił się nieobsłużony TaskException
        try { task.Wait(); } catch { }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        _cts.Cancel();
        MessageText.Text = L.T("pCancelling");
        BtnCancel.IsEnabled = false;
    }

    private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws when the left button is no longer pressed, so failures are ignored.
        try { DragMove(); } catch { /* ignore */ }
    }
}
