using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Input;
using FolderSync.Core;

namespace FolderSync.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Index 0 selects the first items, "Only new & changed files" and "Fast — size + date".
        CopyModeBox.SelectedIndex = 0;
        CompareModeBox.SelectedIndex = 0;
        LoadThreadsDefault();
        UpdateCopyPanelState();
        InitPipelineButton();
        StopStatusTicker();
        UpdateUndoButtonState();
        // Restore last compared tree from disk
        RestoreLastCompareFromDisk();
    }

    private void LoadThreadsDefault()
    {
        AppSettings s = AppSettings.Load();
        if (ThreadsBox is not null)
            ThreadsBox.Value = Math.Clamp(s.CopyThreads, 1, 64);
    }

    private int CopyThreads()
    {
        decimal? v = ThreadsBox?.Value;
        // An empty box falls back to 8 threads; the clamp keeps the 1–64 range of the box.
        return v is { } d ? Math.Clamp((int)d, 1, 64) : 8;
    }

    private void OnThreadsChanged(object? sender, Avalonia.Controls.NumericUpDownValueChangedEventArgs e)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            try
            {
                AppSettings s = AppSettings.Load();
                int t = CopyThreads();
                // Settings are written only when the value changed, so a value equal to the stored
                // one causes no write.
                if (s.CopyThreads != t)
                {
                    s.CopyThreads = t;
                    s.Save();
                }
            }
            catch
            {
                // Best effort — never break the UI over a settings write.
            }
        }
    }

    private void InitPipelineButton()
    {
    }

    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        DiffView? diff = _currentDiffView;
        if (sender is not DataGridRow { DataContext: ResultRowViewModel { Row: var row } })
            return;

        // Identical rows open no diff view.
        if (row.Status == CompareStatus.Different ||
            row.Status == CompareStatus.LeftOnly ||
            row.Status == CompareStatus.RightOnly)
        {
            Diffing.BinaryCheckMode mode = ParseBinaryCheckMode();
            // Only one diff view is kept open, so the previous one is closed before the new one is
            // created.
            diff?.Close();
            string leftRoot = LeftPath.Text!.Trim();
            string rightRoot = RightPath.Text!.Trim();
            diff = new DiffView(leftRoot + System.IO.Path.DirectorySeparatorChar + row.RelativePath,
                           rightRoot + System.IO.Path.DirectorySeparatorChar + row.RelativePath,
                           row.RelativePath,
                           docked: true,
                           failSafeLimitBytes: Diffing.BinaryCheckMode.FailSafeLimitBytes,
                           checkMode: mode);
            Avalonia.PixelPoint ownerPos = Position;
            int w = (int)Bounds.Width;
            int h = (int)Bounds.Height;
            // Centers the diff window over this one. For example, with this window at X=100 and
            // 1280 wide, and the diff window 800 wide, the diff window's X is 100 + 640 - 400 =
            // 340.
            diff.Position = new Avalonia.PixelPoint(
                ownerPos.X + w / 2 - (int)diff.Width / 2,
                ownerPos.Y + h / 2 - (int)diff.Height / 2);

            diff.Closed += (_, _) =>
            {
                if (_closingDiff) return; // skip — diff was closed by us during programmatic tab/filter swap
                var d = _currentDiffView;
                // Rows are refreshed only when both files still exist after the diff closes.
                if (!string.IsNullOrEmpty(d?.LeftPath) && !string.IsNullOrEmpty(d?.RightPath)
                                                     && System.IO.File.Exists(d!.LeftPath)
                                                     && System.IO.File.Exists(d.RightPath))
                {
                    UpdateRowsAfterDiff(d.LeftPath, d.RightPath);
                }
                d?.Close();
                _currentDiffView = null;
                ReapplyFilterIfActive();
            };

            _currentDiffView = diff;
            diff.Show();
        }
    }

    /// <summary>Runs the action on the UI thread, directly if already there, otherwise posted.</summary>
    private void PostUi(Action action)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            action();
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(action);
    }
}
