/*
 * An editor window that ties the script text to the compiler: each text change runs Preview again
 * and redraws the canvas and the diagnostics list. The stored preview is reused for SVG export and
 * for framing, while G-code is compiled only for export or a run, using the Optimize setting.
 * Device commands load the connection settings fresh each time and run the serial work on a
 * background thread, with a progress window for streamed jobs. The window's bounds, preview height
 * and check boxes are restored at start-up and saved on close through the settings service.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GScriptStudio.Language;
using Microsoft.Win32;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;

namespace GScriptStudio;

public partial class MainWindow : Window
{
    private const string AppTitle = "GScript Studio";
    private const string ScriptFilter = "GScript files (*.gcs)|*.gcs|All files (*.*)|*.*";
    private const double PreviewMargin = 12;
    private const double HeadingLength = 20;

    private readonly AppSettingsService settingsService = new();
    private readonly LaserLanguageCompiler compiler = new();
    /// <summary>
    /// Set by UpdatePreview in the constructor and on each text change; the MemberNotNull attribute
    /// on UpdatePreview lets the compiler accept it as assigned.
    /// </summary>
    private LaserLanguagePreviewResult preview;
    /// <summary>
    /// Null until a file is opened or saved; after that, Save writes to it without asking.
    /// </summary>
    private string? currentPath;

    public MainWindow(string? sourcePath)
    {
        InitializeComponent();
        ApplyWindowLayout();
        LoadSnippetsMenu();

        if (sourcePath is not null)
        {
            OpenFile(sourcePath);
        }

        // A loaded file was already previewed through TextChanged; this call also covers an empty
        // editor, where no text change happens.
        UpdatePreview();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // RestoreBounds keeps the normal-state position when the window is closed maximized or
        // minimized.
        var bounds = RestoreBounds;
        // The layout is written on every close and replaces the stored one.
        settingsService.SaveWindowLayout(new WindowLayoutSettings(
            bounds.Left,
            bounds.Top,
            bounds.Width,
            bounds.Height,
            PreviewRow.ActualHeight,
            ShowHeadPoseCheckBox.IsChecked,
            ShowDashedLinesCheckBox.IsChecked,
            OptimizeCheckBox.IsChecked));
        base.OnClosing(e);
    }

    private void ApplyWindowLayout()
    {
        var layout = settingsService.LoadWindowLayout();
        if (layout is null)
        {
            return;
        }

        // Each stored value overrides the XAML default only when present, so a file that lacks a
        // field keeps that default.
        Left = layout.Left ?? Left;
        Top = layout.Top ?? Top;
        Width = layout.Width ?? Width;
        Height = layout.Height ?? Height;
        PreviewRow.Height = new GridLength(layout.PreviewHeight ?? PreviewRow.Height.Value);
        ShowHeadPoseCheckBox.IsChecked = layout.ShowHeadPose ?? ShowHeadPoseCheckBox.IsChecked;
        ShowDashedLinesCheckBox.IsChecked = layout.ShowDashedLines ?? ShowDashedLinesCheckBox.IsChecked;
        OptimizeCheckBox.IsChecked = layout.OptimizeGCode ?? OptimizeCheckBox.IsChecked;
    }

    private void LoadSnippetsMenu()
    {
        foreach (var snippet in settingsService.LoadUserSnippets())
        {
            // A single underscore in a header marks an access key, so it is doubled to show as typed.
            var item = new MenuItem
            {
                Header = snippet.Name.Replace("_", "__"),
                ToolTip = string.IsNullOrEmpty(snippet.Description) ? null : snippet.Description
            };
            item.Click += (_, _) => InsertAtCaret(snippet.Code);
            SnippetsMenuItem.Items.Add(item);
        }

        // An empty or missing snippets folder leaves the menu disabled.
        SnippetsMenuItem.IsEnabled = SnippetsMenuItem.Items.Count > 0;
    }

    private void InsertAtCaret(string code)
    {
        var caretIndex = EditorTextBox.CaretIndex;
        // Setting Text raises TextChanged, which refreshes the preview; any selection stays in the
        // text, and the snippet goes in at the caret.
        EditorTextBox.Text = EditorTextBox.Text.Insert(caretIndex, code);
        // The caret is placed just after the inserted code.
        EditorTextBox.CaretIndex = caretIndex + code.Length;
        EditorTextBox.Focus();
    }

    private void OpenFile(string path)
    {
        try
        {
            // The path and title change only when the read succeeds.
            EditorTextBox.Text = File.ReadAllText(path);
            SetCurrentPath(path);
        }
        catch (Exception exception)
        {
            ShowError($"Could not open {path}: {exception.Message}", "Open");
        }
    }

    private void SetCurrentPath(string path)
    {
        currentPath = path;
        Title = $"{Path.GetFileName(path)} - {AppTitle}";
    }

    [MemberNotNull(nameof(preview))]
    private void UpdatePreview()
    {
        preview = compiler.Preview(EditorTextBox.Text, includeCut: true);
        // Diagnostics are listed as strings, and GoToSelectedDiagnostic parses the position back
        // out of that text.
        DiagnosticsListBox.ItemsSource = preview.Diagnostics.Select(diagnostic => diagnostic.ToString()).ToList();
        StatusTextBlock.Text = $"Diagnostics: {preview.Diagnostics.Count}";
        DrawPreview();
    }

    private void DrawPreview()
    {
        PreviewCanvas.Children.Clear();
        // Travel segments are drawn only when dashed lines are shown, and only then do they count
        // toward the scale.
        var showTravel = ShowDashedLinesCheckBox.IsChecked == true;
        var showHeadPose = ShowHeadPoseCheckBox.IsChecked == true;
        var segments = preview.Segments
            .Where(segment => segment.Kind == LaserPathSegmentKind.Laser || showTravel)
            .ToList();
        var xs = segments.SelectMany(segment => new[] { segment.StartX, segment.EndX }).ToList();
        var ys = segments.SelectMany(segment => new[] { segment.StartY, segment.EndY }).ToList();
        var head = preview.HeadPose;
        if (showHeadPose)
        {
            xs.Add(head.X);
            ys.Add(head.Y);
        }

        // Before the canvas has a size, as in the constructor, nothing is drawn; SizeChanged
        // redraws later.
        var width = PreviewCanvas.ActualWidth - (2 * PreviewMargin);
        var height = PreviewCanvas.ActualHeight - (2 * PreviewMargin);
        if (xs.Count == 0 || width <= 0 || height <= 0)
        {
            return;
        }

        // A drawing with no extent on an axis (a single point or a straight line) is scaled as if
        // it spanned 1 mm there, so the scale stays finite.
        var minX = xs.Min();
        var minY = ys.Min();
        // One scale serves both axes, which keeps the aspect ratio: a 200 by 100 mm drawing on a
        // 400 by 400 area takes min(2, 4) = 2.
        var scale = Math.Min(width / Math.Max(xs.Max() - minX, 1), height / Math.Max(ys.Max() - minY, 1));
        // Y grows upward in the job and downward on the canvas, so it is flipped from the bottom.
        Point ToCanvas(double x, double y) => new(
            PreviewMargin + ((x - minX) * scale),
            PreviewMargin + height - ((y - minY) * scale));

        foreach (var segment in segments)
        {
            var start = ToCanvas(segment.StartX, segment.StartY);
            var end = ToCanvas(segment.EndX, segment.EndY);
            var isLaser = segment.Kind == LaserPathSegmentKind.Laser;
            PreviewCanvas.Children.Add(new Line
            {
                X1 = start.X,
                Y1 = start.Y,
                X2 = end.X,
                Y2 = end.Y,
                Stroke = isLaser ? Brushes.Firebrick : Brushes.DimGray,
                StrokeThickness = isLaser ? 1.5 : 1,
                StrokeDashArray = isLaser ? null : new DoubleCollection { 4, 4 }
            });
        }

        if (showHeadPose)
        {
            DrawHeadPose(ToCanvas(head.X, head.Y), head.HeadingDegrees);
        }
    }

    /// <summary>
    /// Heading 0 points along +X and grows counterclockwise; the canvas Y axis points down, so the
    /// sine is negated.
    /// </summary>
    private void DrawHeadPose(Point position, double headingDegrees)
    {
        var radians = headingDegrees * Math.PI / 180;
        var marker = new Ellipse { Width = 8, Height = 8, Fill = Brushes.DodgerBlue };
        // Shifting by half of the 8-pixel size centres the marker on the point.
        Canvas.SetLeft(marker, position.X - 4);
        Canvas.SetTop(marker, position.Y - 4);
        PreviewCanvas.Children.Add(marker);
        PreviewCanvas.Children.Add(new Line
        {
            X1 = position.X,
            Y1 = position.Y,
            X2 = position.X + (Math.Cos(radians) * HeadingLength),
            Y2 = position.Y - (Math.Sin(radians) * HeadingLength),
            Stroke = Brushes.DodgerBlue,
            StrokeThickness = 2
        });
    }

    private void EditorTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void PreviewCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        DrawPreview();
    }

    private void PreviewOption_Click(object sender, RoutedEventArgs e)
    {
        DrawPreview();
    }

    private void EditorTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var text = EditorTextBox.Text;
        var start = EditorTextBox.SelectionStart;
        var length = EditorTextBox.SelectionLength;

        // Shift+Tab unindents, and plain Tab indents a multi-line selection or pads to the next
        // tab stop. Keys with other modifiers fall through to the text box's own handling.
        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.Shift)
        {
            ApplyEdit(SourceEditorIndentation.UnindentSelectedLines(text, start, length));
        }
        else if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None)
        {
            if (SourceEditorIndentation.SelectionSpansMultipleLines(text, start, length))
            {
                ApplyEdit(SourceEditorIndentation.IndentSelectedLines(text, start, length));
            }
            else
            {
                var spaces = SourceEditorIndentation.CreateTabStopSpaces(text, SourceEditorIndentation.GetLineStart(text, start), start);
                // SelectedText replaces any selection inside the line with the spaces.
                EditorTextBox.SelectedText = spaces;
                EditorTextBox.Select(start + spaces.Length, 0);
            }
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            // The selection is replaced by the new line, as typing would replace it.
            ApplyEdit(SourceEditorIndentation.InsertIndentedNewLine(text.Remove(start, length), start));
        }
        else
        {
            return;
        }

        // Marking the key handled stops the text box from also inserting its own tab or new line.
        e.Handled = true;
    }

    private void ApplyEdit(SourceEditorIndentationEdit edit)
    {
        EditorTextBox.Text = edit.Text;
        EditorTextBox.Select(edit.SelectionStart, edit.SelectionLength);
    }

    private void DiagnosticsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        GoToSelectedDiagnostic();
    }

    private void DiagnosticsListBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            GoToSelectedDiagnostic();
            e.Handled = true;
        }
    }

    private void GoToSelectedDiagnostic()
    {
        if (DiagnosticsListBox.SelectedItem is not string diagnostic ||
            !DiagnosticNavigation.TryParsePosition(diagnostic, out var position))
        {
            return;
        }

        EditorTextBox.Focus();
        EditorTextBox.CaretIndex = GetCharacterIndex(EditorTextBox.Text, position);
    }

    /// <summary>
    /// A line past the end lands at the end of the text, and a column past the end of its line
    /// lands at the end of that line.
    /// </summary>
    private static int GetCharacterIndex(string text, DiagnosticTextPosition position)
    {
        var lineStart = 0;
        for (var line = 1; line < position.Line; line++)
        {
            var lineBreak = text.IndexOf('\n', lineStart);
            if (lineBreak < 0)
            {
                return text.Length;
            }

            lineStart = lineBreak + 1;
        }

        var lineEnd = text.IndexOf('\n', lineStart);
        lineEnd = lineEnd < 0 ? text.Length : lineEnd;
        // The \r before a line break is left out, so the caret never lands between \r and \n.
        if (lineEnd > lineStart && text[lineEnd - 1] == '\r')
        {
            lineEnd--;
        }

        return Math.Min(lineStart + position.Column - 1, lineEnd);
    }

    private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = ScriptFilter };
        if (dialog.ShowDialog(this) == true)
        {
            OpenFile(dialog.FileName);
        }
    }

    private void SaveMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The save dialog appears only when no path is set yet.
        var path = currentPath ?? AskSavePath(ScriptFilter, ".gcs");
        if (path is not null && TryWriteFile(path, EditorTextBox.Text))
        {
            SetCurrentPath(path);
        }
    }

    private void ExportGCodeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Compiling comes before the dialog, so a failing script shows its errors without asking
        // for a path.
        if (TryCompile(out var gCode) &&
            AskSavePath("G-code files (*.gcode)|*.gcode|All files (*.*)|*.*", ".gcode") is { } path)
        {
            TryWriteFile(path, gCode);
        }
    }

    private void ExportSvgMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The exporter refuses a preview with diagnostics, so they are shown instead.
        if (!preview.IsSuccess)
        {
            ShowDiagnostics(preview.Diagnostics, "Export SVG");
            return;
        }

        if (AskSavePath("SVG files (*.svg)|*.svg|All files (*.*)|*.*", ".svg") is { } path)
        {
            // Uses the stored preview, which already matches the editor text, so nothing is
            // compiled again.
            var svg = LaserLanguageSvgExporter.Export(
                preview,
                MachineProfile.XToolD1Pro,
                Path.GetFileNameWithoutExtension(path),
                ShowDashedLinesCheckBox.IsChecked == true);
            TryWriteFile(path, svg);
        }
    }

    private string? AskSavePath(string filter, string defaultExtension)
    {
        var dialog = new SaveFileDialog { Filter = filter, DefaultExt = defaultExtension };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private bool TryWriteFile(string path, string text)
    {
        try
        {
            File.WriteAllText(path, text);
            StatusTextBlock.Text = $"Saved {path}";
            return true;
        }
        catch (Exception exception)
        {
            ShowError($"Could not save {path}: {exception.Message}", "Save");
            return false;
        }
    }

    /// <summary>
    /// Compiles the editor text with the Optimize G-code setting; a failed compile shows its
    /// diagnostics and gives no G-code.
    /// </summary>
    private bool TryCompile(out string gCode)
    {
        var result = compiler.Compile(EditorTextBox.Text, OptimizeCheckBox.IsChecked == true);
        gCode = result.GCode;
        if (!result.IsSuccess)
        {
            ShowDiagnostics(result.Diagnostics, "Compile");
        }

        return result.IsSuccess;
    }

    private void ShowDiagnostics(IReadOnlyList<LaserLanguageDiagnostic> diagnostics, string caption)
    {
        ShowError(string.Join(Environment.NewLine, diagnostics), caption);
    }

    private void ShowError(string message, string caption)
    {
        MessageBox.Show(this, message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        new SettingsWindow(settingsService) { Owner = this }.ShowDialog();
    }

    private async void RunJobMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The port is checked before compiling, so without a port the compile does not run.
        if (TryLoadConnectionSettings(out var settings) && TryCompile(out var gCode))
        {
            await StreamJobAsync("Run job", (progress, control) =>
                GCodeCommandSender.StreamCompiledProgram(settings, gCode, progress, control, CancellationToken.None));
        }
    }

    private async void FrameJobMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!TryLoadConnectionSettings(out var settings))
        {
            return;
        }

        // Framing uses the preview's bounds rather than a compile, and sends only the width and
        // height, because the compiled job's lower-left corner is its start point.
        if (preview.JobBounds is not { } bounds)
        {
            MessageBox.Show(this, "Nothing is cut, so there is no job to frame.", "Frame job");
            return;
        }

        await StreamJobAsync("Frame job", (progress, control) =>
            GCodeCommandSender.StreamFrameJob(settings, bounds.Width, bounds.Height, progress, control, CancellationToken.None));
    }

    private async void MoveXMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (TryLoadConnectionSettings(out var settings))
        {
            // Passes 50 as a relative X move to the sender.
            await RunDeviceOperationAsync("Move X", () => GCodeCommandSender.MoveRelativeX(settings, 50));
        }
    }

    private bool TryLoadConnectionSettings(out DeviceConnectionSettings settings)
    {
        settings = settingsService.LoadConnectionSettings();
        if (string.IsNullOrWhiteSpace(settings.ComPort))
        {
            MessageBox.Show(this, "No COM port is set. Set one in Device > Settings.", "Device");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Shows the progress window while the stream runs; its buttons reach the stream through the
    /// control, and it is closed here unless the user already closed it.
    /// </summary>
    private async Task StreamJobAsync(
        string operationName,
        Func<IProgress<GCodeStreamProgress>, GCodeStreamControl, string> stream)
    {
        var control = new GCodeStreamControl();
        var progressWindow = new StreamProgressWindow { Owner = this };
        // Records whether the user has closed the window, so it is closed here only if still open.
        var isOpen = true;
        progressWindow.Closed += (_, _) => isOpen = false;
        progressWindow.PauseRequested += (_, _) => control.RequestPause();
        progressWindow.ResumeRequested += (_, _) => control.RequestResume();
        progressWindow.AbortRequested += (_, _) => control.RequestAbort();
        progressWindow.CloseRequested += (_, _) => control.RequestClose();
        // Created on the UI thread, so reports from the serial thread run on the dispatcher.
        var progress = new Progress<GCodeStreamProgress>(progressWindow.UpdateProgress);
        progressWindow.Show();

        await RunDeviceOperationAsync(operationName, () => stream(progress, control));

        if (isOpen)
        {
            progressWindow.CloseAfterStream();
        }
    }

    /// <summary>
    /// Runs the serial work and writes its transcript off the UI thread, then shows the log path;
    /// any exception is shown in a message box.
    /// </summary>
    private async Task RunDeviceOperationAsync(string operationName, Func<string> operation)
    {
        // For example, "Run job" becomes "run-job".
        var logName = operationName.ToLowerInvariant().Replace(' ', '-');
        try
        {
            // The operation and the transcript write both run inside Task.Run; after the await,
            // execution returns to the UI thread, so the status text can be set.
            var logPath = await Task.Run(() => AppLogService.WriteTranscript(logName, operation()));
            StatusTextBlock.Text = $"{operationName} finished. Log: {logPath}";
        }
        catch (Exception exception)
        {
            // Device failures and log write failures both end up in this message box.
            ShowError(exception.Message, operationName);
        }
    }
}
