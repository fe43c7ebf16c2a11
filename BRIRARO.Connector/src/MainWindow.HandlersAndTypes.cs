/*
 * Handles the main window's open, scrim and key events, and defines small private helper types for
 * the window. Opening first fits the window to the working area and then awaits the startup
 * sequence. Pressing the scrim or pressing Escape while the drawer is shown closes the drawer. The
 * helper types adapt delegates to ICommand and IProgress, carry drive and model data, and name the
 * setup wizard's steps.
 */
using BRIRARO.Connector.Application;
using BRIRARO.Connector.Application.Setup;
using BRIRARO.Connector.Application.Updates;
using BRIRARO.Connector.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using System;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Net.Http;
using LLMProxy2.Models;

namespace BRIRARO.Connector;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// The window is sized synchronously before the asynchronous startup begins.
    /// </summary>
    private async void OnOpened(object? _, EventArgs __)
    {
        FitToWorkingArea();
        await StartupAsync();
    }

    private void OnDrawerScrimPressed(object? _, Avalonia.Input.PointerPressedEventArgs __)
        => CloseDrawer();

    private void OnKeyDown(object? _, KeyEventArgs args)
    {
        // Escape is marked handled only when the drawer is visible, so otherwise the key still
        // reaches other handlers.
        if (args.Key == Key.Escape && _drawer.IsVisible)
        {
            CloseDrawer();
            args.Handled = true;
        }
    }

    /// <summary>
    /// CanExecute always returns true and CanExecuteChanged drops every subscriber, so controls
    /// bound to this command stay enabled.
    /// </summary>
    private sealed class ActionCommand(Action action) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => action();
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts to a captured synchronization context, this calls the
    /// callback at once on the reporting thread.
    /// </summary>
    private sealed class DirectProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    private sealed record PreviewDriveInfo(string Name, long Free, long Total);

    private sealed record DriveSnapshot(string Root, string Label, long Free, long Total, StorageMedia Media);

    private sealed record ModelChoice(ManifestModel Model)
    {
        /// <summary>
        /// Falls back to Id when DisplayName is null, so a model with Id "m1" and no display name
        /// shows as "m1 · " plus its formatted size.
        /// </summary>
        public override string ToString()
            => (Model.DisplayName ?? Model.Id) + " · " + SetupRequirements.FormatBytes(Model.SizeBytes);
    }

    private enum WizardStep
    {
        Account,
        Location,
        Install,
        Probe,
    }

    private bool IsCurrentModel(ModelChoice c) => c.Model == _model;
}
