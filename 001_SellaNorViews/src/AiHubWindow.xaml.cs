/*
 * Runs a chat-style assistant window. Each question is added to an observable message list bound
 * to the view and answered by the hub service on a background thread, and the reply, text plus an
 * optional table, takes the place of a placeholder entry. Settings are read at startup and again
 * after the settings dialog is accepted. A busy flag allows only one question in flight at a time,
 * and closing the window stops any speech.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services.Ai;

namespace SellaNor.Views;

/// <summary>Yapay zekâ sohbet / asistan penceresi.</summary>
public partial class AiHubWindow : Window
{
    private readonly AiHubService _hub = new();
    /// <summary>
    /// Bound as the view's item source, so adding or removing entries updates the list on screen.
    /// </summary>
    private readonly ObservableCollection<AiMessage> _messages = new();
    private bool _busy;

    public AiHubWindow()
    {
        InitializeComponent();
        MessagesHost.ItemsSource = _messages;
        LoadSettings();
        _messages.Add(new AiMessage
        {
            IsUser = false,
            Text = "Merhaba! Size nasıl yardımcı olabilirim? Örnek: \"bugünün özeti\", \"en çok satanlar\", "
                 + "\"<cari adı> bakiye\", \"kritik stoklar\", \"nakit pozisyon\", \"faturalanmamış irsaliyeler\"."
        });
    }

    private void LoadSettings()
    {
        // If reading the settings fails for any reason, only the fallback label is set, and the
        // toggle and mic button keep their XAML defaults.
        try
        {
            var s = new AiSettingsService().Get();
            ProviderText.Text = $"Sağlayıcı: {s.Provider.ToTr()} · yaratıcılık {s.Temperature:0.0}";
            SpeakToggle.IsChecked = s.VoiceOutput;
            MicButton.Visibility = s.VoiceInput ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { ProviderText.Text = "Sağlayıcı: Yerel"; }
    }

    private void Send_Click(object sender, RoutedEventArgs e) => Send();

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { Send(); e.Handled = true; }
    }

    private async void Send()
    {
        // Enter and the send button both reach this method, so the flag stops a second question
        // while the first is pending.
        if (_busy) return;
        string q = InputBox.Text.Trim();
        if (q.Length == 0) return;
        InputBox.Clear();
        _messages.Add(new AiMessage { IsUser = true, Text = q });
        ScrollToEnd();

        _busy = true;
        // The placeholder is removed on both the success path and the failure path.
        var thinking = new AiMessage { IsUser = false, Text = "…" };
        _messages.Add(thinking);
        try
        {
            // Task.Run keeps the UI responsive, and the await resumes on the UI thread, so the
            // collection is only changed there.
            var ans = await Task.Run(() => _hub.Ask(q));
            _messages.Remove(thinking);
            var m = new AiMessage { IsUser = false, Text = ans.Text, Table = ans.Table };
            _messages.Add(m);
            ScrollToEnd();
            // IsChecked is a nullable bool, so a null state counts as off.
            if (SpeakToggle.IsChecked == true)
                SpeechService.Speak(ans.Text);
        }
        catch (Exception ex)
        {
            _messages.Remove(thinking);
            _messages.Add(new AiMessage { IsUser = false, Text = "Hata: " + ex.Message });
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Background priority defers the scroll until layout has placed the newly added item.
    /// </summary>
    private void ScrollToEnd() =>
        Dispatcher.InvokeAsync(() => Scroller.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Background);

    private void Mic_Click(object sender, RoutedEventArgs e) =>
        Dialog.Info("Sesli soru (konuşma→metin) bulut STT gerektirir. Ayarlardan bir bulut sağlayıcı ve API "
                    + "anahtarı tanımlandığında etkinleşir.", "Sesli Giriş");

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var w = new AiSettingsWindow { Owner = this };
        if (w.ShowDialog() == true) LoadSettings();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        SpeechService.Stop();
        Close();
    }
}
