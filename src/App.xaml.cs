/*
 * Attaches global exception handlers in the constructor so they are in place before startup, then
 * OnStartup initializes the logger and shows the main window, with failures at each stage logged.
 */
using System;
using System.Windows;
using MediaDuplicateFinder.Services;

namespace MediaDuplicateFinder;

public partial class App : Application
{
    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            // The logger is initialized before the window is built so that window-creation errors
            // can be logged. A startup failure shows the message and log path, then shuts down
            // with exit code -1.
            AppLogger.Initialize();
            var window = new MainWindow();
            MainWindow = window;
            window.Show();
            AppLogger.Info("Главное окно успешно создано и показано.");
        }
        catch (Exception exception)
        {
            AppLogger.Error("Критическая ошибка при запуске.", exception);
            MessageBox.Show(
                "Media Duplicate Finder не удалось запустить.\n\n" + exception.Message + "\n\nЛог:\n" + AppLogger.CurrentLogPath,
                "Ошибка запуска",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(-1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLogger.Info($"Приложение завершено. ExitCode={e.ApplicationExitCode}.");
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AppLogger.Error("Необработанная ошибка UI.", e.Exception);
        MessageBox.Show(
            "Произошла ошибка:\n\n" + e.Exception.Message + "\n\nПодробности записаны в:\n" + AppLogger.CurrentLogPath,
            "Media Duplicate Finder",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the error box.
        e.Handled = true;
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Only logs; ExceptionObject is passed as null when it is not an Exception.
        AppLogger.Error("Необработанная ошибка приложения.", e.ExceptionObject as Exception);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        AppLogger.Error("Необработанная ошибка фоновой задачи.", e.Exception);
        // SetObserved stops the unobserved exception from escalating further.
        e.SetObserved();
    }
}
