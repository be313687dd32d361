/*
 * Runs the WPF startup sequence: loads the saved theme, hooks window sizing and a global error
 * dialog, tests the database connection, starts the mobile server without awaiting it, initializes
 * the database, refreshes currency rates in the background, then shows the login window. A failed
 * connection test or initialization ends the app with exit code 1.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Services;
using SellaNor.Views;

namespace SellaNor;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ThemeManager.LoadSaved();
        // Registered on the Window class, so every window that loads later, the login window
        // included, runs this handler.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(DialogSizing.OnWindowLoaded));

        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show("Beklenmeyen bir hata oluştu.\n\nDetay: " + args.Exception.Message,
                "SellaNor - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the application running after the message.
            args.Handled = true;
        };

        var (connOk, connMsg) = Database.TestConnection();
        if (!connOk)
        {
            MessageBox.Show("Veritabanı sunucusuna bağlanılamadı.\n\nDetay: " + connMsg,
                "SellaNor - Bağlantı Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            // Shutdown does not end this method, so without the return startup would continue and
            // open the login window.
            return;
        }

        MobileServer.EnsureStartedAsync();

        try
        {
            DatabaseInitializer.Initialize();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Veritabanı hazırlanırken hata oluştu.\n\nDetay: " + ex.Message,
                "SellaNor - Kurulum Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // Kurlar açılışta, arka planda güncellenir (hata olursa sessizce geçer).
        Task.Run(() => new CurrencyRateService().EnsureUpToDate());

        var login = new LoginWindow();
        login.Show();
    }
}
