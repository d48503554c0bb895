/*
 * Wires the desktop NVR together at start-up and takes it down at exit. OnStartup runs in a fixed
 * order: data directory, service container, migration, settings, recording loop, remote access,
 * then the window and tray icon. The view model is loaded before the window may show. The static
 * Services provider is shared by every step and by OnExit. The _exiting flag marks a real exit, so
 * that closing the window can otherwise just hide it.
 */
using System.Security.Cryptography;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NVR.App.Services;
using NVR.App.ViewModels;
using NVR.App.Views;
using NVR.Core.Entities;
using NVR.Core.Interfaces;
using NVR.Data;
using NVR.Data.Security;
using NVR.Data.Services;
using NVR.Onvif;
using NVR.Remote.Api;
using NVR.Video.Services;

namespace NVR.App;

/// <summary>
/// The start: builds the services, applies the database migration, runs the recording loop,
/// starts remote access when it is enabled, and shows the main window (or only the tray icon when
/// started with --tray, as autostart does).
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The loop ticks the coordinator once at start, then every 10 seconds.
    /// </summary>
    private static readonly TimeSpan RecordingTickInterval = TimeSpan.FromSeconds(10);

    private readonly CancellationTokenSource _shutdown = new();
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private AppSettings _settings = new();
    /// <summary>
    /// Set only by ExitApplication; while it is false, the Closing handler may turn a close into a
    /// hide.
    /// </summary>
    private bool _exiting;

    /// <summary>
    /// Null until OnStartup assigns it, which OnExit checks.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Because this handler is async void, an exception thrown after an await is not returned to a
    /// caller; it surfaces on the dispatcher.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Runs ahead of Migrate, which opens the database.
        NvrPaths.EnsureDataDirectoryExists();
        Services = ConfigureServices();
        using (var db = Services.GetRequiredService<IDbContextFactory<NvrDbContext>>().CreateDbContext())
        {
            db.Database.Migrate();
        }

        _settings = await Services.GetRequiredService<IAppSettingsRepository>().GetAsync();
        // Brings the autostart registration in line with the saved setting on every launch.
        AutostartService.SetEnabled(_settings.AutoStartEnabled);

        // Runs on the UI thread's context, so the coordinator is only ever used from one thread.
        _ = RunRecordingLoopAsync(_shutdown.Token);
        // Awaited before the window is built, so a slow remote start delays the first display.
        await StartRemoteAccessAsync();

        var window = Services.GetRequiredService<MainWindow>();
        MainWindow = window;
        if (_settings.OpenFullScreenOnStartup)
        {
            window.WindowStyle = WindowStyle.None;
            window.WindowState = WindowState.Maximized;
        }
        // When the flag and setting allow, a user's close only hides the window, and the tray
        // icon's Open brings it back.
        window.Closing += (_, args) =>
        {
            if (!_exiting && _settings.MinimizeToTrayOnClose)
            {
                args.Cancel = true;
                window.Hide();
            }
        };
        // A close that was not cancelled ends the whole application.
        window.Closed += (_, _) => ExitApplication();
        CreateTrayIcon();
        await Services.GetRequiredService<MainViewModel>().LoadAsync();

        // With --tray the window is built and loaded but stays hidden until opened from the tray.
        if (!e.Args.Contains("--tray"))
        {
            window.Show();
        }
    }

    private static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        services.AddLogging(builder => builder.AddDebug());
        services.AddDbContextFactory<NvrDbContext>(options => options.UseSqlite(NvrPaths.ConnectionString));
        services.AddSingleton<IPasswordHasher, PasswordHasher>();
        services.AddSingleton<ICredentialProtector, DpapiCredentialProtector>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<ICameraRepository, CameraRepository>();
        services.AddSingleton<IRecordingClipRepository, RecordingClipRepository>();
        services.AddSingleton<IAppSettingsRepository, AppSettingsRepository>();
        services.AddSingleton<IRemoteAccessSettingsRepository, RemoteAccessSettingsRepository>();
        services.AddSingleton<ICameraTestService, CameraTestService>();
        services.AddSingleton<OnvifDiscoveryService>();
        services.AddSingleton<RecordingCoordinator>();
        services.AddSingleton<RemoteApiHost>();
        services.AddSingleton<UsersViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
        services.AddTransient<AddEditUserViewModel>();
        services.AddTransient<AddEditUserWindow>();
        return services.BuildServiceProvider();
    }

    /// <summary>Ticks the recording coordinator on a fixed cadence; a failed tick is logged and the loop goes on.</summary>
    private static async Task RunRecordingLoopAsync(CancellationToken ct)
    {
        var coordinator = Services.GetRequiredService<RecordingCoordinator>();
        var logger = Services.GetRequiredService<ILogger<App>>();
        // PeriodicTimer merges ticks missed while TickAsync runs long into one, so ticks never
        // queue up.
        using var timer = new PeriodicTimer(RecordingTickInterval);
        try
        {
            // do-while makes the first tick run at once rather than after 10 seconds.
            do
            {
                try
                {
                    await coordinator.TickAsync(ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Only errors raised while not cancelling are logged; a cancelled tick ends
                    // the loop through the outer catch.
                    logger.LogError(ex, "Recording tick failed.");
                }
            }
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException)
        {
            // Exiting.
        }
    }

    /// <summary>
    /// Starts the remote web viewer on its port; the JWT signing key is created (random, protected
    /// and saved) the first time.
    /// </summary>
    private static async Task StartRemoteAccessAsync()
    {
        var repository = Services.GetRequiredService<IRemoteAccessSettingsRepository>();
        var remote = await repository.GetAsync();
        if (!remote.Enabled) return;

        var protector = Services.GetRequiredService<ICredentialProtector>();
        if (string.IsNullOrEmpty(remote.EncryptedJwtSigningKey))
        {
            // 32 random bytes become a 44-character Base64 string, which is protected before it is
            // stored.
            remote.EncryptedJwtSigningKey = protector.Protect(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            await repository.SaveAsync(remote);
        }

        // Reverses the steps: unprotect, then Base64-decode back to the 32 key bytes.
        var signingKey = Convert.FromBase64String(protector.Unprotect(remote.EncryptedJwtSigningKey));
        try
        {
            // A failure here, such as the port being in use, is logged and the desktop app runs on
            // without remote access.
            await Services.GetRequiredService<RemoteApiHost>().StartAsync(remote.Port, signingKey, Services);
        }
        catch (Exception ex)
        {
            Services.GetRequiredService<ILogger<App>>().LogError(ex, "Remote access could not start on port {Port}.", remote.Port);
        }
    }

    private void CreateTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowMainWindow());
        menu.Items.Add("Exit", null, (_, _) => ExitApplication());
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "NVR",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
    }

    private void ShowMainWindow()
    {
        MainWindow.Show();
        if (MainWindow.WindowState == WindowState.Minimized)
        {
            MainWindow.WindowState = WindowState.Normal;
        }
        MainWindow.Activate();
    }

    private void ExitApplication()
    {
        // Shutdown closes the main window, whose Closed handler calls back here; the flag stops
        // that second call, and lets Closing pass instead of hiding.
        if (_exiting) return;
        _exiting = true;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _shutdown.Cancel();
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
        // Null when startup failed before ConfigureServices ran.
        if (Services is not null)
        {
            Services.GetRequiredService<MainViewModel>().Dispose();
            Services.GetRequiredService<RecordingCoordinator>().Dispose();
            // Off the UI thread, whose context is blocked while this waits.
            var remoteHost = Services.GetRequiredService<RemoteApiHost>();
            // Blocks until the remote host has stopped, so shutdown does not finish under it.
            Task.Run(remoteHost.StopAsync).GetAwaiter().GetResult();
        }
        base.OnExit(e);
    }
}
