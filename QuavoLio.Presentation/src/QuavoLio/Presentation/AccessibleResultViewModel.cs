/*
 * Models the accessible lookup result window as fixed state plus visibility. A factory picks one
 * of four states and fixes the text and callbacks. TryOpen records the prior foreground handle and
 * shows the model, and Close hides it. The three commands read IsVisible, State and the stored
 * callbacks each time they are queried or run, so they stay disabled until a Success or Error
 * model has been opened.
 */
using System;
using System.Linq;
using System.Windows.Input;

namespace QuavoLio.Presentation;

/// <summary>
/// Only Success and Error models can be opened; Loading and NoWord carry no text or callbacks.
/// </summary>
public enum AccessibleResultState
{
    Loading,
    NoWord,
    Success,
    Error
}

/// <summary>
/// 经典 XAML 的可测试状态对象；它不持有 WinUI 控件。
/// </summary>
public sealed class AccessibleResultViewModel
{
    /// <summary>
    /// Callbacks come from the factories and any may be null; Copy, Pronounce and Retry invoke them
    /// through null-conditional calls.
    /// </summary>
    private readonly Action<string>? copy;
    private readonly Action<string>? pronounce;
    private readonly Action? retry;

    private AccessibleResultViewModel(
        AccessibleResultState state,
        string? word,
        string? translation,
        string? error,
        Action<string>? copy,
        Action<string>? pronounce,
        Action? retry,
        AccessibleResultContent? content = null)
    {
        State = state;
        Word = word;
        Translation = translation;
        ErrorMessage = error;
        Content = content;
        this.copy = copy;
        this.pronounce = pronounce;
        this.retry = retry;
        // The commands hold delegates to this instance's guards, so CanExecute reflects IsVisible
        // when it is asked, not at construction.
        CopyCommand = new ActionCommand(CanCopy, Copy);
        PronounceCommand = new ActionCommand(CanPronounce, Pronounce);
        RetryCommand = new ActionCommand(CanRetry, Retry);
    }

    public AccessibleResultState State { get; }
    public string? Word { get; }
    public string? Translation { get; }
    public string? ErrorMessage { get; }
    public AccessibleResultContent? Content { get; }
    public bool IsVisible { get; private set; }
    public IntPtr PriorForeground { get; private set; }

    /// <summary>
    /// 结构化成功结果按 Content.CopyLines 复制；否则复制词与译文。
    /// </summary>
    public string CopyText =>
        Content is null
            ? string.IsNullOrEmpty(Translation)
                ? Word ?? string.Empty
                : $"{Word}\r\n{Translation}"
            : string.Join("\r\n", Content.CopyLines);

    public ICommand CopyCommand { get; }
    public ICommand PronounceCommand { get; }
    public ICommand RetryCommand { get; }

    public static AccessibleResultViewModel Loading() =>
        new(AccessibleResultState.Loading, null, null, null, null, null, null);
    public static AccessibleResultViewModel NoWord() =>
        new(AccessibleResultState.NoWord, null, null, null, null, null, null);
    public static AccessibleResultViewModel Success(
        string word,
        string translation,
        Action<string>? copy = null,
        Action<string>? pronounce = null) =>
        new(
            AccessibleResultState.Success,
            word,
            translation,
            null,
            copy,
            pronounce,
            null);

    /// <summary>
    /// Translation is every non-blank copy line after the first, joined with CRLF. For Word "run",
    /// blank Phonetic, PartOfSpeech "verb", DetectedLanguage "en" and Meaning "跑", it becomes
    /// "verb\r\nen\r\n跑". If Word is blank, Skip(1) drops the first non-blank field instead.
    /// </summary>
    public static AccessibleResultViewModel Success(
        AccessibleResultContent content,
        Action<string>? copy = null,
        Action<string>? pronounce = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        return new(
            AccessibleResultState.Success,
            content.Word,
            string.Join("\r\n", content.CopyLines.Skip(1)),
            null,
            copy,
            pronounce,
            null,
            content);
    }
    public static AccessibleResultViewModel Error(string message, Action? retry = null) =>
        new(AccessibleResultState.Error, null, null, message, null, null, retry);

    /// <summary>
    /// Loading and NoWord return false and leave the model hidden; a second call on an opened model
    /// overwrites PriorForeground.
    /// </summary>
    public bool TryOpen(IntPtr priorForeground)
    {
        if (State is not (AccessibleResultState.Success or AccessibleResultState.Error))
        {
            return false;
        }

        PriorForeground = priorForeground;
        IsVisible = true;
        return true;
    }

    /// <summary>
    /// Hiding disables every command again, while PriorForeground keeps its last value.
    /// </summary>
    public void Close() => IsVisible = false;

    /// <summary>
    /// For Success("run", "跑"), CopyText is "run\r\n跑"; with an empty translation it is just "run".
    /// With the word-and-translation overload, copying is disabled only when both are empty.
    /// </summary>
    private bool CanCopy() =>
        IsVisible && State == AccessibleResultState.Success && !string.IsNullOrEmpty(CopyText);
    private bool CanPronounce() =>
        IsVisible && State == AccessibleResultState.Success && pronounce != null
        && !string.IsNullOrEmpty(Word);
    private bool CanRetry() => IsVisible && State == AccessibleResultState.Error && retry != null;
    /// <summary>
    /// Each action re-checks its guard, so a command executed while hidden or in the wrong state
    /// does nothing.
    /// </summary>
    private void Copy() { if (CanCopy()) copy?.Invoke(CopyText); }
    private void Pronounce()
    {
        if (CanPronounce())
            pronounce?.Invoke(Word!);
    }
    private void Retry() { if (CanRetry()) retry?.Invoke(); }

    /// <summary>
    /// Ignores the command parameter, and its event accessors store no handlers.
    /// </summary>
    private sealed class ActionCommand : ICommand
    {
        private readonly Func<bool> canExecute;
        private readonly Action execute;
        public ActionCommand(Func<bool> canExecute, Action execute) { this.canExecute = canExecute; this.execute = execute; }
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => canExecute();
        public void Execute(object? parameter) => execute();
    }
}
