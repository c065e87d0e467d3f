// Stand-in for the Windows platform host's alert, action sheet and prompt dialogs, for running the
// app headless. Each dialog is printed and recorded; it is answered by the next answer a test queued
// (Answer), else by a line typed on standard input naming the button (or the prompt's text; a line
// typed ahead answers the next dialog); an empty line or the end of standard input cancels. With standard input switched off and nothing
// queued, the dialog waits until a test answers it.
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;

namespace HeadlessPlatform;

public enum HeadlessDialogKind
{
    Alert,
    ActionSheet,
    Prompt,
}

/// <summary>One dialog shown by the app: what it showed and how it was answered.</summary>
public sealed class HeadlessDialog
{
    internal HeadlessDialog(HeadlessDialogKind kind, string? title, string? message, IReadOnlyList<string> buttons, string? cancel)
    {
        Kind = kind;
        Title = title;
        Message = message;
        Buttons = buttons;
        Cancel = cancel;
    }

    public HeadlessDialogKind Kind { get; }

    public string? Title { get; }

    public string? Message { get; }

    /// <summary>The buttons in the order shown (alert: accept, cancel; action sheet: destruction, buttons, cancel).</summary>
    public IReadOnlyList<string> Buttons { get; }

    /// <summary>The cancel button's text, if there is one.</summary>
    public string? Cancel { get; }

    /// <summary>The button chosen (prompt: the text entered); null when cancelled or still open.</summary>
    public string? Answer { get; internal set; }

    public bool IsAnswered { get; internal set; }

    public override string ToString() =>
        $"{Kind} \"{Title}\": {Message} [{string.Join("] [", Buttons)}]" + (IsAnswered ? $" -> {Answer ?? "(cancel)"}" : string.Empty);
}

public static class HeadlessDialogs
{
    const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
    const string ActionSheetKey = "Microsoft.Maui.Controls.DisplayActionSheet";
    const string PromptKey = "Microsoft.Maui.Controls.DisplayPrompt";

    static readonly object Lock = new();
    static readonly Queue<string?> Answers = new();
    static readonly List<HeadlessDialog> ShownDialogs = new();
    static readonly List<(HeadlessDialog Dialog, TaskCompletionSource<string?> Answer)> Open = new();
    static readonly TaskCompletionSource InputClosed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    static Thread? _reader;

    /// <summary>
    /// Whether dialogs without a queued answer are answered from standard input (default true).
    /// Tests set it to false and answer with <see cref="Answer"/>.
    /// </summary>
    public static bool ReadStandardInput { get; set; } = true;

    /// <summary>Every dialog shown so far, in order.</summary>
    public static IReadOnlyList<HeadlessDialog> Shown
    {
        get { lock (Lock) return ShownDialogs.ToList(); }
    }

    /// <summary>
    /// Answers the oldest open dialog with <paramref name="button"/> (prompt: the text; null: cancel),
    /// or, when none is open, queues the answer for the next dialog.
    /// </summary>
    public static void Answer(string? button)
    {
        TaskCompletionSource<string?>? open = null;
        lock (Lock)
        {
            if (Open.Count > 0)
            {
                open = Open[0].Answer;
                Open.RemoveAt(0);
            }
            else
            {
                Answers.Enqueue(button);
            }
        }
        open?.TrySetResult(button);
    }

    /// <summary>Forgets the queued answers and the record of shown dialogs.</summary>
    public static void Reset()
    {
        lock (Lock)
        {
            Answers.Clear();
            ShownDialogs.Clear();
        }
    }

    /// <summary>
    /// Completes when standard input ends (and starts reading it, for dialog answers, if not yet).
    /// </summary>
    public static Task StandardInputClosed
    {
        get
        {
            StartReader();
            return InputClosed.Task;
        }
    }

    /// <summary>Registers the dialogs with MAUI's keyed-delegate convention for alerts.</summary>
    internal static void Register(IServiceCollection services)
    {
        services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>(AlertKey, (_, _) => ShowAlertAsync);
        services.AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>(ActionSheetKey, (_, _) => ShowActionSheetAsync);
        services.AddKeyedSingleton<Func<Page, PromptArguments, Task<string>>>(PromptKey, (_, _) => ShowPromptAsync);
    }

    static async Task<bool> ShowAlertAsync(Page page, AlertArguments arguments)
    {
        var buttons = new[] { arguments.Accept, arguments.Cancel }.OfType<string>().ToList();
        var answer = await ShowAsync(new HeadlessDialog(HeadlessDialogKind.Alert, arguments.Title, arguments.Message, buttons, arguments.Cancel));
        return arguments.Accept is not null && answer == arguments.Accept;
    }

    static async Task<string> ShowActionSheetAsync(Page page, ActionSheetArguments arguments)
    {
        var buttons = new[] { arguments.Destruction }.Concat(arguments.Buttons ?? []).Append(arguments.Cancel).OfType<string>().ToList();
        var answer = await ShowAsync(new HeadlessDialog(HeadlessDialogKind.ActionSheet, arguments.Title, null, buttons, arguments.Cancel));
        return (answer ?? arguments.Cancel)!;
    }

    static async Task<string> ShowPromptAsync(Page page, PromptArguments arguments)
    {
        var buttons = new[] { arguments.Accept, arguments.Cancel }.OfType<string>().ToList();
        var answer = await ShowAsync(new HeadlessDialog(HeadlessDialogKind.Prompt, arguments.Title, arguments.Message, buttons, arguments.Cancel));
        return answer!;
    }

    static async Task<string?> ShowAsync(HeadlessDialog dialog)
    {
        var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool queued;
        string? queuedAnswer = null;
        lock (Lock)
        {
            ShownDialogs.Add(dialog);
            queued = Answers.TryDequeue(out queuedAnswer);
            if (!queued)
                Open.Add((dialog, answer));
        }

        Print($"[dialog] {dialog.Kind}: {dialog.Title}");
        if (!string.IsNullOrEmpty(dialog.Message))
            Print($"[dialog]   {dialog.Message}");
        Print($"[dialog]   [{string.Join("] [", dialog.Buttons)}]"
            + (dialog.Kind == HeadlessDialogKind.Prompt ? "  (type the text; empty line: cancel)" : "  (type a button; empty line: cancel)"));

        if (queued)
        {
            answer.TrySetResult(queuedAnswer);
        }
        else if (ReadStandardInput)
        {
            StartReader();
            if (InputClosed.Task.IsCompleted)
                Answer(null);
        }

        var result = await answer.Task;
        if (dialog.Kind != HeadlessDialogKind.Prompt && result is not null && !dialog.Buttons.Contains(result))
            result = dialog.Buttons.FirstOrDefault(b => string.Equals(b, result, StringComparison.OrdinalIgnoreCase)) ?? dialog.Cancel;
        if (result is not null && result == dialog.Cancel)
            result = dialog.Kind == HeadlessDialogKind.Prompt ? null : result;
        dialog.Answer = result;
        dialog.IsAnswered = true;
        Print($"[dialog]   -> {result ?? "(cancel)"}");
        return result;
    }

    static void StartReader()
    {
        lock (Lock)
        {
            if (_reader is not null)
                return;
            _reader = new Thread(ReadLines) { Name = "Headless standard input", IsBackground = true };
            _reader.Start();
        }
    }

    static void ReadLines()
    {
        try
        {
            while (Console.In.ReadLine() is { } line)
            {
                var answer = line.Trim();
                bool open;
                lock (Lock)
                    open = Open.Count > 0;
                if (!open)
                {
                    // A line typed (or piped) ahead answers the next dialog; an empty one is dropped.
                    if (answer.Length == 0)
                        continue;
                    Print($"[dialog] no dialog is open, kept for the next one: {answer}");
                }
                Answer(answer.Length == 0 ? null : answer);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }

        InputClosed.TrySetResult();
        // Without input every open dialog is cancelled.
        while (true)
        {
            lock (Lock)
            {
                if (Open.Count == 0)
                    break;
            }
            Answer(null);
        }
    }

    static void Print(string line)
    {
        Console.WriteLine(line);
        Trace.WriteLine(line);
    }
}
