/*
 * Drives the application lifetime. It fixes the culture to ar-EG, then allows one running instance
 * per Windows user. It loads the license or obtains one through activation, then opens that
 * store's database and starts backups. The sign-in loop then reopens MainWindow for as long as the
 * user switches accounts. Describe turns any exception into the message shown to the user, and
 * logs the exceptions that are not ShopException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;
using DalleRio.Core;

namespace DalleRio;

public partial class App : Application
{
    internal static readonly string DataRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalleRio");

    private Mutex? instance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // ar-EG also becomes the default culture for threads created later, including the
        // thread-pool work started below.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("ar-EG");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("ar-EG");
        // WPF bindings format values using the element's Language property, not CurrentCulture, so
        // that property's default is overridden as well.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage("ar-EG")));
        try
        {
            using var account = WindowsIdentity.GetCurrent();
            // The name includes the user's SID, so each Windows user gets their own instance, and
            // the Global prefix makes the name visible across sessions. firstInstance is false
            // when the mutex already exists.
            instance = new Mutex(true, @"Global\DalleRio-" + account.User?.Value, out var firstInstance);
            if (!firstInstance)
            {
                MessageBox.Show("DalleRio مفتوح بالفعل.", "DalleRio", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            var licenses = await Task.Run(LicenseService.Open);
            var license = licenses.Load();
            if (license is null)
            {
                var activation = new ActivationWindow(licenses);
                if (activation.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }
                license = activation.License!;
            }

            // The "N" format writes the store id as 32 hex digits without hyphens, so each store
            // gets its own folder.
            var root = Path.Combine(DataRoot, "stores", license.StoreId.ToString("N"));
            var db = new ShopDatabase(Path.Combine(root, "shop.sqlite"), license);
            await Task.Run(db.Initialize);
            using var backups = new BackupScheduler(db, license);
            backups.Start();
            var hasPassword = await Task.Run(db.HasManagerPassword);
            var session = hasPassword ? AccessDialogs.SignIn(db) : AccessDialogs.SetUpManager(db);
            while (session is not null)
            {
                var window = new MainWindow(db, license, licenses, session, backups);
                // RunContinuationsAsynchronously keeps the code after the await from running
                // inline inside the Closed handler.
                var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                window.Closed += (_, _) => closed.SetResult(true);
                MainWindow = window;
                window.Show();
                await closed.Task;
                // Switching user takes NextSession when it is set and otherwise shows sign-in
                // again. Closing the window in any other way sets session to null, which ends the
                // loop; leaving the try block then disposes the backup scheduler.
                session = window.SwitchUserRequested ? window.NextSession ?? AccessDialogs.SignIn(db) : null;
            }
            Shutdown();
        }
        catch (Exception error)
        {
            MessageBox.Show(Describe(error), "DalleRio", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// ShopException messages are returned unchanged and not logged. Other exceptions are appended
    /// to errors.log with an ISO 8601 timestamp. Once the log exceeds 1,000,000 bytes, it is handed
    /// to AtomicFiles.MoveReplacing with the ".previous" name before the next entry is written.
    /// Only IO and permission failures while logging are ignored.
    /// </summary>
    internal static string Describe(Exception error)
    {
        if (error is ShopException)
            return error.Message;
        try
        {
            Directory.CreateDirectory(DataRoot);
            var log = Path.Combine(DataRoot, "errors.log");
            if (File.Exists(log) && new FileInfo(log).Length > 1_000_000)
                AtomicFiles.MoveReplacing(log, log + ".previous");
            File.AppendAllText(log, $"{DateTimeOffset.Now:O} {error}\n");
        }
        catch (Exception logging) when (logging is IOException or UnauthorizedAccessException)
        {
            // the user still receives a generic message below
        }
        return error switch
        {
            SqliteException => "حصلت مشكلة في قراءة أو حفظ البيانات المحلية. البيانات اللي على الشاشة ما زالت متاحة. راجع مساحة القرص وحاول مرة تانية.",
            IOException or UnauthorizedAccessException => "تعذّر فتح الملف أو حفظه. راجع صلاحيات المجلد والمساحة المتاحة.",
            _ => "العملية ما كملتش. حاول مرة تانية. تفاصيل الخطأ في سجل البرنامج."
        };
    }

    /// <summary>
    /// The mutex handle is closed on exit, so the next launch can become the first instance.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        instance?.Dispose();
        base.OnExit(e);
    }
}
