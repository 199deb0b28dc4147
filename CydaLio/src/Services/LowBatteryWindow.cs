/*
 * Shows a topmost red window with the battery percentage and loops an alarm until the user
 * dismisses it or the charger is reported. ShowAlert fills the text, restores the red background
 * and restarts the loop. ChargerConnected stops the sound, turns the window green and closes it
 * after three seconds. The Closed handler stops the sound and the timer however the window closes.
 * The alarm is a WAV built in memory by AlarmWav and played through one SoundPlayer field, which
 * PlaySound and StopSound replace and release.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CydaLio.Services;

/// <summary>Cảnh báo pin yếu kiểu AC: cửa sổ đỏ to đùng + chuông lặp đến khi cắm sạc.</summary>
public class LowBatteryWindow : Window
{
    readonly TextBlock lPct, lMsg;
    readonly Border bg;
    System.Media.SoundPlayer? player;
    /// <summary>
    /// Created only on the first ChargerConnected call, so repeated calls while the window is still
    /// open do not stack timers.
    /// </summary>
    DispatcherTimer? autoClose;

    public LowBatteryWindow()
    {
        Title = "Cảnh báo pin yếu";
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        Width = 460;
        Height = 300;

        bg = new Border { Background = Brush(220, 38, 38) };
        var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20) };
        sp.Children.Add(new TextBlock
        {
            Text = "PIN YẾU",
            Foreground = Brushes.White,
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        lPct = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 34,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 6)
        };
        sp.Children.Add(lPct);
        lMsg = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        sp.Children.Add(lMsg);
        var btn = new Button
        {
            Content = "Đã hiểu - tắt cảnh báo",
            Padding = new Thickness(14, 4, 14, 4),
            Margin = new Thickness(0, 16, 0, 0),
            Background = Brushes.White,
            Foreground = Brush(185, 28, 28),
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        btn.Click += (_, _) => Close();
        sp.Children.Add(btn);
        bg.Child = sp;
        Content = bg;

        // The button, the timer and the title bar all close through here, so the loop and the
        // timer stop whichever way the window goes.
        Closed += (_, _) => { StopSound(); autoClose?.Stop(); };
    }

    static Brush Brush(byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromRgb(r, g, b));
        br.Freeze();
        return br;
    }

    public void ShowAlert(int pct)
    {
        lPct.Text = pct + "%";
        lMsg.Text = "Hãy cắm sạc ngay để không bị tắt máy đột ngột.";
        // Reset to red because ChargerConnected may have turned the window green earlier.
        bg.Background = Brush(220, 38, 38);
        if (!IsVisible) Show();
        WindowState = WindowState.Normal;
        Activate();
        PlaySound();
    }

    public void ChargerConnected()
    {
        if (!IsVisible) return;
        StopSound();
        bg.Background = Brush(22, 163, 74);  // xanh lá
        lMsg.Text = "Đã cắm sạc. Cửa sổ sẽ tự đóng...";
        if (autoClose == null)
        {
            autoClose = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            autoClose.Tick += (_, _) => { autoClose.Stop(); Close(); };
            autoClose.Start();
        }
    }

    void PlaySound()
    {
        try
        {
            StopSound();
            player = new System.Media.SoundPlayer(AlarmWav());
            player.PlayLooping();
        }
        catch
        {
            // If the player cannot be created or started, a single system exclamation sound plays
            // instead of the loop.
            System.Media.SystemSounds.Exclamation.Play();
        }
    }

    void StopSound()
    {
        try
        {
            if (player != null)
            {
                player.Stop();
                player.Dispose();
                player = null;
            }
        }
        catch
        {
        }
    }

    /// <summary>Sinh WAV tại chỗ: tiếng beep xen kẽ cao/thấp, lặp ~2 giây.</summary>
    static System.IO.MemoryStream AlarmWav()
    {
        // rate serves as the sample count and, halved, as the sample rate: 44100 16-bit mono
        // samples at 22050 Hz give 88200 data bytes, which is two seconds of sound.
        const int rate = 44100;
        var ms = new System.IO.MemoryStream();
        var w = new System.IO.BinaryWriter(ms);
        w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + rate * 2);
        w.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        w.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(rate / 2);
        w.Write(rate);
        w.Write((short)2);
        w.Write((short)16);
        w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        w.Write(rate * 2);
        for (var i = 0; i < rate; i++)
        {
            var t = (double)i / (rate / 2);
            var n = (int)(t / 0.2);
            // t is in seconds. Each 0.2 s slot holds a 0.16 s beep then a 0.04 s gap, and only the
            // first six slots sound, so the beeps fill 1.2 s and the last 0.8 s is silent. For
            // example, i = 6615 gives t = 0.3, slot 1 and offset about 0.1, which is a beep at the
            // lower tone.
            var beep = n < 6 && t % 0.2 < 0.16;
            var freq = n % 2 == 0 ? 1046.5 : 784;
            // The envelope ramps linearly over the first and last 10 ms of each beep, so every
            // beep starts and ends at zero amplitude instead of with a click.
            var env = beep ? Math.Min(1.0, Math.Min(t % 0.2 / 0.01, (0.16 - t % 0.2) / 0.01)) : 0;
            w.Write((short)(Math.Sin(2 * Math.PI * freq * t) * 16000 * env));
        }
        // The writer is flushed but not disposed, because disposing it would also close the
        // MemoryStream; rewinding to 0 lets SoundPlayer read from the RIFF header.
        w.Flush();

        ms.Position = 0;
        return ms;
    }
}
