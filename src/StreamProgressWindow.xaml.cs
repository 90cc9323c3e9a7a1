/*
 * Shows the progress of a G-code stream and forwards the user's pause, resume, abort and close
 * choices to the owner through events. The owner drives the display by calling UpdateProgress or
 * the Mark methods, and these also switch which buttons are enabled. The window moves from
 * streaming to monitoring once commands are sent, then to done, with paused and aborting states in
 * between. Two flags shared by these methods decide whether a close request is allowed to go
 * through.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace GScriptStudio;

public partial class StreamProgressWindow
{
    /// <summary>
    /// Set just before a close that must not be cancelled, so OnClosing lets it go through.
    /// </summary>
    private bool canClose;
    /// <summary>
    /// Becomes true once every command has been sent; from then on, Close is enabled and resuming
    /// returns to the monitoring view.
    /// </summary>
    private bool commandsSent;

    public StreamProgressWindow()
    {
        InitializeComponent();
    }

    public event EventHandler? PauseRequested;
    public event EventHandler? ResumeRequested;
    public event EventHandler? AbortRequested;
    public event EventHandler? CloseRequested;

    public void UpdateProgress(GCodeStreamProgress progress)
    {
        // A done report takes precedence over monitoring, and either one replaces the per-command
        // view.
        if (progress.IsMachineDone)
        {
            MarkMachineDone();
            return;
        }

        if (progress.IsMonitoring)
        {
            MarkCommandsSent(progress.StatusMessage);
            return;
        }

        // Keeps the maximum at least 1 so an empty job (0 commands) still gives the bar a valid
        // range.
        StreamProgressBar.Maximum = Math.Max(1, progress.TotalCommands);
        // Clamps the value to the maximum, so 12 sent of 10 shows the bar at 10.
        StreamProgressBar.Value = Math.Min(progress.SentCommands, StreamProgressBar.Maximum);
        StreamProgressBar.IsIndeterminate = false;
        Title = "Streaming G-code";
        HeaderTextBlock.Text = "Streaming G-code to xTool";
        ProgressTextBlock.Text = progress.IsPaused
            ? "Paused. Resume the job or abort it."
            : $"Sent {progress.SentCommands} of {progress.TotalCommands} commands.";
        CurrentCommandTextBlock.Text = string.IsNullOrWhiteSpace(progress.CurrentCommand)
            ? string.Empty
            : "> " + progress.CurrentCommand;
    }

    public void MarkPaused()
    {
        StreamProgressBar.IsIndeterminate = false;
        Title = "Paused";
        HeaderTextBlock.Text = "Paused";
        PauseStreamButton.IsEnabled = false;
        ResumeStreamButton.IsEnabled = true;
        AbortStreamButton.IsEnabled = true;
        // Closing while paused is offered only after the commands are sent, because before that a
        // close pauses instead.
        CloseStreamButton.IsEnabled = commandsSent;
        ProgressTextBlock.Text = "Paused. Resume the job or abort it.";
    }

    public void MarkResumed()
    {
        // After the commands are sent there is no count left to show, so the bar goes back to
        // indeterminate.
        StreamProgressBar.IsIndeterminate = commandsSent;
        Title = commandsSent ? "Monitoring machine" : "Streaming G-code";
        HeaderTextBlock.Text = commandsSent ? "Monitoring machine" : "Streaming G-code to xTool";
        PauseStreamButton.IsEnabled = true;
        ResumeStreamButton.IsEnabled = false;
        AbortStreamButton.IsEnabled = true;
        CloseStreamButton.IsEnabled = commandsSent;
        ProgressTextBlock.Text = commandsSent
            ? "Commands sent. Monitoring machine status..."
            : "Streaming G-code...";
    }

    public void MarkAborting()
    {
        StreamProgressBar.IsIndeterminate = false;
        Title = "Aborting job";
        HeaderTextBlock.Text = "Aborting job";
        PauseStreamButton.IsEnabled = false;
        ResumeStreamButton.IsEnabled = false;
        AbortStreamButton.IsEnabled = false;
        CloseStreamButton.IsEnabled = false;
        ProgressTextBlock.Text = "Aborting job...";
    }

    public void MarkCommandsSent(string? statusMessage)
    {
        commandsSent = true;
        StreamProgressBar.IsIndeterminate = true;
        // Fills the bar so it reads complete behind the indeterminate animation.
        StreamProgressBar.Value = StreamProgressBar.Maximum;
        Title = "Monitoring machine";
        HeaderTextBlock.Text = "Monitoring machine";
        PauseStreamButton.IsEnabled = true;
        ResumeStreamButton.IsEnabled = false;
        AbortStreamButton.IsEnabled = true;
        CloseStreamButton.IsEnabled = true;
        ProgressTextBlock.Text = string.IsNullOrWhiteSpace(statusMessage)
            ? "Commands sent. Monitoring machine status..."
            : statusMessage;
        CurrentCommandTextBlock.Text = string.Empty;
    }

    public void MarkMachineDone()
    {
        commandsSent = true;
        StreamProgressBar.IsIndeterminate = false;
        StreamProgressBar.Value = StreamProgressBar.Maximum;
        Title = "Machine done";
        HeaderTextBlock.Text = "Job complete";
        PauseStreamButton.IsEnabled = false;
        ResumeStreamButton.IsEnabled = false;
        AbortStreamButton.IsEnabled = false;
        CloseStreamButton.IsEnabled = true;
        ProgressTextBlock.Text = "Machine done.";
        CurrentCommandTextBlock.Text = string.Empty;
    }

    public void CloseAfterStream()
    {
        // Set before Close so OnClosing neither cancels the close nor raises CloseRequested.
        canClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Once the commands are sent, a window close behaves like the Close button: the owner is
        // told and the close goes ahead.
        if (!canClose && commandsSent)
        {
            canClose = true;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        // While still streaming, cancel the close and pause instead, the same as the Pause button.
        // During an abort, when Abort is disabled, the close is only cancelled.
        if (!canClose)
        {
            e.Cancel = true;
            if (AbortStreamButton.IsEnabled)
            {
                MarkPaused();
                PauseRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        base.OnClosing(e);
    }

    private void PauseStreamButton_Click(object sender, RoutedEventArgs e)
    {
        MarkPaused();
        PauseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ResumeStreamButton_Click(object sender, RoutedEventArgs e)
    {
        MarkResumed();
        ResumeRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AbortStreamButton_Click(object sender, RoutedEventArgs e)
    {
        MarkAborting();
        AbortRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CloseStreamButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting the flag first keeps OnClosing from raising CloseRequested a second time or
        // cancelling the close.
        canClose = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
        Close();
    }
}
