/*
 * Builds the chat view's controls in code and handles chat-side window actions: mode switching,
 * copy and edit buttons, approval prompts, telemetry chips, toasts, theming and the source-path
 * picker. Message bubbles come from builder methods that read a ChatMessage. ApplyThemeToBubbles
 * walks the bound messages, picks a builder by message kind and adds the result to MessageList.
 * Window fields such as _conversationService, _settingsService, _runtimeConfig, _themeService and
 * _currentSession are shared by these handlers and may be null. Most methods look up named XAML
 * controls and brush resources by string key, so renaming either one in markup breaks the lookup
 * here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Lime.App.Models;
using Lime.App.Services;
using Lime.Core.Agents;
using Lime.Core.Services;

namespace Lime.App.Views;

/// <summary>
/// Main application window hosting chat, sessions, and workspace panels.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Maps a three-state checkbox onto conversation modes. Checked gives Succinct, unchecked gives
    /// Concise, and the indeterminate (null) state gives Verbose.
    /// </summary>
    private void SuccinctModeCheckBox_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        // Any sender that is not a CheckBox is ignored.
        if (sender is CheckBox cb)
        {
            var mode = cb.IsChecked == true ? Lime.Core.Agents.ConversationMode.Succinct
                : cb.IsChecked == false ? Lime.Core.Agents.ConversationMode.Concise
                : Lime.Core.Agents.ConversationMode.Verbose;
            // Acts only when the mode actually changes, so toggling back to the current mode
            // neither saves settings nor adds another system message.
            if (_conversationService != null && _conversationService.CurrentMode != mode)
            {
                _conversationService.SetMode(mode);
                // Settings keep the mode as a plain string, and any mode other than Succinct or
                // Concise is stored as "Verbose".
                _settingsService?.SettingsState.ConversationMode = mode switch
                {
                    Lime.Core.Agents.ConversationMode.Succinct => "Succinct",
                    Lime.Core.Agents.ConversationMode.Concise => "Concise",
                    _ => "Verbose",
                };
                _settingsService?.Save();
                // The system note uses the enum name, so Succinct mode produces "Communication
                // mode set to Succinct.".
                _chatMessages.Add(new ChatMessage
                {
                    Sender = "System",
                    Content = $"Communication mode set to {mode}.",
                    Kind = MessageKind.System,
                    Timestamp = DateTime.Now
                });
                // Scrolls to the last item so the new system note is visible. An empty list skips
                // the scroll.
                var list = this.FindControl<ItemsControl>("MessageList");
                if (list?.Items is System.Collections.IList items && items.Count > 0)
                    list.ScrollIntoView(items[items.Count - 1]!);
            }
        }
    }

    /// <summary>
    /// Shows a modal input dialog and returns the entered text, or null when cancelled.
    /// </summary>
    private static async Task<string?> ShowInputDialog(Window owner, string title, string placeholder, string currentValue)
    {
        // Stays null unless OK or Enter sets it, so Cancel or closing the window returns null to
        // the caller.
        string? result = null;

        // Prefills the box with the current value, so the Edit action opens with the existing
        // message text.
        var input = new TextBox
        {
            Watermark = placeholder, Text = currentValue, Margin = new Thickness(16, 16, 16, 0),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top
        };
        var cancel = new Button
        {
            Content = "Cancel", Width = 100, Height = 34, Margin = new Thickness(0, 12, 0, 0)
        };
        var ok = new Button
        {
            Content = "OK", Width = 100, Height = 34, Classes = { "primary" },
            Margin = new Thickness(0, 12, 16, 0)
        };

        var dialog = new Window
        {
            Width = 380, Height = 160, Title = title, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Panel
            {
                Children =
                {
                    input,
                    new WrapPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
                        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Bottom, Children = { cancel, ok }
                    }
                }
            }
        };

        cancel.Click += (_, _) => dialog.Close();
        ok.Click += (_, _) => { result = input.Text; dialog.Close(); };
        // Enter anywhere in the dialog accepts the current text, the same way OK does.
        dialog.KeyDown += (_, e) => { if (e.Key == Key.Enter) { result = input.Text; dialog.Close(); } };

        // Awaits the modal close, by which point result has been set by one of the handlers above
        // or left null.
        await dialog.ShowDialog(owner);
        return result;
    }

    // ---- Copy Button ----

    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        // The text to copy travels in the button's Tag. A missing or empty Tag copies nothing and
        // shows no toast.
        if (sender is Button btn)
        {
            var text = btn.Tag?.ToString();
            if (!string.IsNullOrEmpty(text))
            {
                // The toast appears only after the clipboard write has been awaited.
                await CopyToClipboard(this, text);
                ShowToast("Copied to clipboard", isError: false);
            }
        }
    }

    // ---- Chat Bubble Builders ----

    private Control BuildUserBubble(ChatMessage m)
    {
        // Invariant 24-hour time, for example 14:05, whatever the user's locale.
        var ts = m.Timestamp.ToString("HH:mm", CultureInfo.InvariantCulture);

        // For an image message that has attachments, an empty Panel takes the text's place, so the
        // bubble shows no message text.
        var content = m.Kind == MessageKind.Image && m.Attachments.Count > 0
            ? new Panel()
            : (Control)new TextBlock
            {
                // The text is fixed when the bubble is built. Later edits to the message appear
                // only after the bubble is rebuilt.
                Text = m.Content,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = FindBrush("TextPrimaryBrush")
            };

        // The action row starts at zero opacity, so it takes up layout space but is not seen until
        // its Opacity changes. Its IsVisible binds to an "IsVisible" property on the data context.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 3, 0, 0),
            Opacity = 0, [!Control.IsVisibleProperty] = new Binding("IsVisible")
        };
        // Each action button captures this message's content when it is created; see
        // BuildActionBtn for which labels get handlers.
        actions.Children.Add(BuildActionBtn("Copy", m.Content));
        actions.Children.Add(BuildActionBtn("Edit", m.Content));
        actions.Children.Add(BuildActionBtn("Regen", m.Content));

        // Right-aligned to match the right-hand placement of user bubbles.
        var timestamp = new TextBlock
        {
            Text = ts,
            FontSize = 10,
            Foreground = FindBrush("TextMutedBrush"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 2, 0, 0)
        };

        // CornerRadius runs top-left, top-right, bottom-right, bottom-left, so the value 4 leaves
        // the bottom-right corner sharp as the user's speech tail.
        return new Border
        {
            Background = FindBrush("MessageUserBackgroundBrush"),
            BorderBrush = FindBrush("MessageUserBorderBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14, 14, 4, 14), Padding = new Thickness(12, 6),
            Child = new StackPanel { Spacing = 2, Children = { content, actions, timestamp } }
        };
    }

    /// <summary>
    /// Builds the assistant bubble from top to bottom as an optional reasoning expander, the reply
    /// text, the action row and a timestamp. The bottom-left corner is the sharp one, mirroring the
    /// user bubble.
    /// </summary>
    private Control BuildAssistantBubble(ChatMessage m)
    {
        var ts = m.Timestamp.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Null when there is nothing worth showing; see BuildReasoningSection for the rules.
        var reasoningSection = BuildReasoningSection(m);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            Margin = new Thickness(0, 3, 0, 0),
            Opacity = 0, [!Control.IsVisibleProperty] = new Binding("IsVisible")
        };
        // "Copy" and "Copy All" both copy the full message content. The thumb buttons get no click
        // handler in BuildActionBtn.
        actions.Children.Add(BuildActionBtn("Copy", m.Content));
        actions.Children.Add(BuildActionBtn("Copy All", m.Content));
        actions.Children.Add(BuildActionBtn("Regen", m.Content));
        actions.Children.Add(BuildActionBtn("👍", m.Content));
        actions.Children.Add(BuildActionBtn("👎", m.Content));

        var timestamp = new TextBlock
        {
            Text = ts,
            FontSize = 10,
            Foreground = FindBrush("TextMutedBrush")
        };

        var body = new StackPanel { Spacing = 2 };
        // The expander goes above the reply text only when one was built.
        if (reasoningSection != null) body.Children.Add(reasoningSection);
        body.Children.Add(new TextBlock { Text = m.Content, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = FindBrush("TextPrimaryBrush") });
        body.Children.Add(actions);
        body.Children.Add(timestamp);

        return new Border
        {
            Background = FindBrush("MessageAssistantBackgroundBrush"),
            BorderBrush = FindBrush("MessageAssistantBorderBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14, 14, 14, 4), Padding = new Thickness(12, 6),
            Child = body
        };
    }

    /// <summary>
    /// Creates a small action button whose label also selects its behavior. Labels not matched
    /// below, such as the thumb emojis, produce an inert button.
    /// </summary>
    private Button BuildActionBtn(string text, string content)
    {
        var btn = new Button
        {
            Content = text,
            Padding = new Thickness(3, 5),
            FontSize = 11,
            
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        btn.Classes.Add("btn-action");
        // Tag holds the same content the closures capture, which lets a Tag-based handler like
        // OnCopyClick read it as well.
        btn.Tag = content;

        // Matching is on the exact label string, so renaming a button label also changes or
        // removes its behavior.
        switch (text)
        {
            case "Copy":
            case "Copy All":
                // Copy shows a toast with the default non-error style.
                btn.Click += async (_, _) => { await CopyToClipboard(this, content); ShowToast("Copied"); };
                break;
            case "Regen":
                // Regeneration is started without being awaited and only when a session is open.
                // With no session the click does nothing.
                btn.Click += (_, _) => { if (_currentSession != null) _ = RegenerateFromUserMessage(content, _currentSession); };
                break;
            case "Edit":
                // Opens the input dialog prefilled with the message, then regenerates from the
                // edited text.
                btn.Click += async (_, _) =>
                {
                    var original = await ShowInputDialog(this, "Edit message", "Edit your message...", content);
                    // A cancelled dialog returns null and a blank edit is whitespace, so both skip
                    // regeneration.
                    if (!string.IsNullOrWhiteSpace(original))
                        _ = RegenerateFromUserMessage(original, _currentSession!);
                };
                break;
        }

        return btn;
    }

    /// <summary>
    /// Builds a collapsible reasoning panel. Announcements are split into reasoning-summary ones
    /// and all others, a single list of lines is chosen by priority, and null is returned when a
    /// non-reasoning message has nothing worth showing.
    /// </summary>
    private Control? BuildReasoningSection(ChatMessage m)
    {
        // Every announcement whose label is not the orchestrator's reasoning-summary label counts
        // as a reasoning step.
        var reasoningAnnouncements = m.StreamingAnnouncements
            .Where(a => a.Label != ConversationOrchestrator.ReasoningSummaryAnnouncementLabel)
            .ToList();

        var hasReasoningAnnouncements = reasoningAnnouncements.Count > 0;
        // Summary lines are flattened across all summary announcements, stripped of artifact
        // markers, and dropped when blank.
        var reasoningSummaryLines = m.StreamingAnnouncements
            .Where(a => a.Label == ConversationOrchestrator.ReasoningSummaryAnnouncementLabel)
            .SelectMany(a => a.Lines)
            .Select(StripArtifactMarkers)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        // Sources are tried in order: explicit ReasoningLines, then the step announcements' lines,
        // then the summary lines, and finally the message content alone as a single line.
        var reasoningLines = m.ReasoningLines is { Count: > 0 }
            ? m.ReasoningLines
            : hasReasoningAnnouncements
                ? reasoningAnnouncements
                    .SelectMany(a => a.Lines)
                    .Select(StripArtifactMarkers)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList()
                : reasoningSummaryLines.Count > 0
                    ? reasoningSummaryLines
                    : [m.Content];

        // The count follows the same priority as the line choice. It is the number shown in the
        // header, and the fallback case counts as 1.
        var totalLineCount = m.ReasoningLines is { Count: > 0 }
            ? m.ReasoningLines.Count
            : hasReasoningAnnouncements
                ? reasoningAnnouncements.SelectMany(a => a.Lines).Count(x => !string.IsNullOrWhiteSpace(x))
                : reasoningSummaryLines.Count > 0
                    ? reasoningSummaryLines.Count
                    : 1;

        // Reasoning counts as still in progress for reasoning-kind messages, or while
        // announcements exist but no reply content has arrived yet.
        var reasoningActive = m.Kind == MessageKind.Reasoning
            || (m.StreamingAnnouncements.Count > 0 && string.IsNullOrWhiteSpace(m.Content));

        // Reasoning-kind messages always get a section. Other kinds must pass the check below.
        if (m.Kind != MessageKind.Reasoning)
        {
            // One line is enough only when it is not the placeholder. For example, with no
            // announcements and a single line "(No reasoning output)", the case-insensitive match
            // fails this test and null is returned.
            var hasMeaningfulReasoning = totalLineCount > 1
                || (reasoningLines.FirstOrDefault() is { } firstLine
                    && !string.Equals(firstLine, "(no reasoning output)", StringComparison.OrdinalIgnoreCase));
            if (!hasMeaningfulReasoning && !hasReasoningAnnouncements)
                return null;
        }

        // The panel is open while reasoning is in progress and collapsed once it finishes.
        var isExpanded = reasoningActive;

        Control? timelineView;
        // With step announcements, each announcement becomes a labelled group of its own lines.
        // Otherwise the chosen lines are listed flat.
        if (hasReasoningAnnouncements)
        {
            var timeline = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6 };
            foreach (var announcement in reasoningAnnouncements)
            {
                var step = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2 };
                step.Children.Add(new TextBlock
                {
                    Text = announcement.Label,
                    FontSize = 11,
                    Foreground = FindBrush("TextMutedBrush"),
                    FontWeight = FontWeight.SemiBold
                });

                // Blank lines are skipped, and each remaining line is stripped of artifact markers
                // before display.
                foreach (var line in announcement.Lines.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    step.Children.Add(new TextBlock
                    {
                        Text = StripArtifactMarkers(line),
                        FontSize = 12,
                        Foreground = FindBrush("TextMutedBrush"),
                        TextWrapping = TextWrapping.Wrap
                    });
                }

                timeline.Children.Add(step);
            }

            timelineView = timeline;
        }
        else
        {
            // The flat list is bound through ItemsSource with a string template, one wrapped muted
            // line per entry.
            timelineView = new ItemsControl
            {
                ItemsSource = reasoningLines,
                ItemTemplate = new FuncDataTemplate<string>((line, _) => new TextBlock
                {
                    Text = line,
                    FontSize = 12,
                    Foreground = FindBrush("TextMutedBrush"),
                    TextWrapping = TextWrapping.Wrap
                })
            };
        }

        var content = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(6),
            Margin = new Thickness(0, 3, 0, 0),
            Background = FindBrush("MessageReasoningBackgroundBrush"),
            BorderBrush = FindBrush("MessageReasoningBorderBrush"),
            Child = timelineView
        };

        // The header shows "Reasoning..." while active. Otherwise it shows a count with a plural
        // rule, for example 1 gives "1 step" and 3 gives "3 lines", depending on which source was
        // used.
        return new Expander
        {
            Header = reasoningActive
                ? "▾ 🧠 Reasoning..."
                : hasReasoningAnnouncements
                    ? $"▸ 🧠 Reasoning: {totalLineCount} step{(totalLineCount == 1 ? "" : "s")}"
                    : $"▸ 🧠 Reasoning: {totalLineCount} line{(totalLineCount == 1 ? "" : "s")}",
            IsExpanded = isExpanded,
            Content = content
        };
    }

    /// <summary>
    /// Builds a card for an image attachment with Open and Folder buttons. Its colors are fixed per
    /// theme rather than looked up as resources.
    /// </summary>
    private Control BuildImageBubble(ChatAttachment a)
    {
        var filename = Path.GetFileName(a.Path);
        // True only when a theme service exists and reports Light, so a missing service falls back
        // to the dark colors.
        var isLight = _themeService?.CurrentTheme == ThemeMode.Light;
        var borderBrush = new ImmutableSolidColorBrush(isLight ? Color.FromRgb(0xc7, 0xd2, 0xfe) : Color.Parse("#334155"));
        var bgBrush = new ImmutableSolidColorBrush(isLight ? Color.FromRgb(0xed, 0xf5, 0xff) : Color.Parse("#18273a"));

        var open = new Button { Content = "Open", Margin = new Thickness(4, 0, 5, 5), Padding = new Thickness(10, 4), FontSize = 11,  Classes = { "primary" } };
        var folder = new Button { Content = "Folder", Margin = new Thickness(0, 0, 0, 5), Padding = new Thickness(10, 4), FontSize = 11,  Classes = { "secondary" } };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Children = { open, folder } };

        // Open hands the attachment path to the shell. Folder opens the containing directory.
        open.Click += (_, _) => { FileTreeService.OpenFileWithShell(a.Path); };
        folder.Click += (_, _) =>
        {
            // GetDirectoryName returns null for a root path or a null path, and the folder open is
            // then skipped.
            var dir = Path.GetDirectoryName(a.Path);
            if (dir != null) FileTreeService.OpenFolderInFileManager(dir);
        };

        return new Border
        {
            Background = bgBrush,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(8),
            Child = new StackPanel
            {
                Spacing = 5, Children =
                {
                    new TextBlock { Text = filename, FontSize = 12, FontWeight = FontWeight.SemiBold },
                    actions
                }
            }
        };
    }

    /// <summary>
    /// Works like BuildImageBubble but takes the theme as a parameter, labels the card with a
    /// document emoji, and colors the name with the primary text brush.
    /// </summary>
    private Control BuildFileBubble(ChatAttachment a, bool isDarkTheme)
    {
        var filename = Path.GetFileName(a.Path);
        // Anything not passed as dark is treated as light.
        var isLight = !isDarkTheme;
        var borderBrush = new ImmutableSolidColorBrush(isLight ? Color.FromRgb(0xcb, 0xd5, 0xe1) : Color.Parse("#334155"));
        var bgBrush = new ImmutableSolidColorBrush(isLight ? Color.FromRgb(0xf1, 0xf5, 0xf9) : Color.Parse("#1e293b"));

        var open = new Button { Content = "Open", Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(10, 4), FontSize = 11,  Classes = { "primary" } };
        var folder = new Button { Content = "Folder", Margin = new Thickness(0, 0, 0, 0), Padding = new Thickness(10, 4), FontSize = 11,  Classes = { "secondary" } };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Children = { open, folder } };

        // Uses the same shell and folder actions as the image card, including the null-directory
        // guard.
        open.Click += (_, _) => { FileTreeService.OpenFileWithShell(a.Path); };
        folder.Click += (_, _) =>
        {
            var dir = Path.GetDirectoryName(a.Path);
            if (dir != null) FileTreeService.OpenFolderInFileManager(dir);
        };

        return new Border
        {
            Background = bgBrush,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8),
            Child = new StackPanel
            {
                Spacing = 5, Children =
                {
                    new TextBlock { Text = $"📄 {filename}", FontSize = 12, Foreground = FindBrush("TextPrimaryBrush") },
                    actions
                }
            }
        };
    }

    /// <summary>
    /// A rounded chip that reads "label: value", for example "In: 1,200".
    /// </summary>
    private Control BuildTelemetryChip(string label, string value) => new Border
    {
        Background = FindBrush("PanelAltBackgroundBrush"),
        BorderBrush = FindBrush("BorderSubtleBrush"),
        BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), Padding = new Thickness(8, 3), Margin = new Thickness(0, 0, 8, 0),
        Child = new TextBlock
        {
            Text = $"{label}: {value}",
            FontSize = 10,
            Foreground = FindBrush("TextSecondaryBrush")
        }
    };

    // ---
    // Telemetry & approval dialog
    // ---

    private void UpdateTelemetry()
    {
        // Telemetry chips are rebuilt only when the agent runtime exposes a telemetry service.
        var svc = _agentRuntime?.TelemetryService;
        if (svc == null) return;

        // Tools count as enabled unless either flag is explicitly false, so a missing config shows
        // the sandbox level, which defaults to Allow.
        var tooling = _runtimeConfig?.ToolsEnabled != false && _runtimeConfig?.AllowToolCalls != false
            ? $"{_runtimeConfig?.Sandbox.Level ?? ExecutionSandboxLevel.Allow}"
            : "Disabled";
        var approval = _runtimeConfig?.Approval.Mode ?? ApprovalMode.OnRequest;
        var sandboxInfo = $"{_runtimeConfig?.Sandbox.Level ?? ExecutionSandboxLevel.Allow}";

        // Chips are added in display order: mode, model, the usage figures when present, then the
        // fixed runtime settings.
        var children = new List<Control>();
        children.Add(BuildTelemetryChip("Mode", _conversationService?.CurrentMode.ToString() ?? "Verbose"));
        // The model name falls back from the saved display name to the provider's name and finally
        // to a dash.
        children.Add(BuildTelemetryChip("Model", _settingsService?.SettingsState.SelectedModelDisplayName
            ?? _providerService?.SelectedProvider?.DisplayName ?? "—"));

        // Token chips appear only after some usage has been reported.
        var usage = svc.LatestUsage;
        if (usage != null)
        {
            // N0 formats with group separators and no decimals in the current culture, for example
            // 12345 becomes "12,345" in an English culture.
            children.Add(BuildTelemetryChip("In", $"{usage.InputTokens:N0}"));
            children.Add(BuildTelemetryChip("Out", $"{usage.OutputTokens:N0}"));
            // The reasoning-token chip is hidden when the count is missing or zero.
            if (usage.ReasoningTokens.HasValue && usage.ReasoningTokens.Value > 0)
                children.Add(BuildTelemetryChip("Think", $"{usage.ReasoningTokens:N0}"));
            if (usage.TotalTokens.HasValue)
                children.Add(BuildTelemetryChip("Total", $"{usage.TotalTokens:N0}"));
            // Cumulative totals are shown only once they are above zero.
            if (svc.CumulativeInputTokens > 0)
                children.Add(BuildTelemetryChip("∑In", $"{svc.CumulativeInputTokens:N0}"));
            if (svc.CumulativeOutputTokens > 0)
                children.Add(BuildTelemetryChip("∑Out", $"{svc.CumulativeOutputTokens:N0}"));
            // Falls back to input plus output when the provider gives no total.
            var total = usage.TotalTokens ?? usage.InputTokens + usage.OutputTokens;
            // The model's context size must be positive, which also keeps the division below from
            // dividing by zero.
            if (total > 0 && _selectedModel?.Context is > 0)
            {
                // The cast truncates. For example, 32000 of 128000 tokens gives 25%, and 1000 of
                // 128000 gives 0%.
                var pct = (int)(100.0 * total.Value / _selectedModel.Context.Value);
                children.Add(BuildTelemetryChip("Context", $"{pct}%"));
            }
        }

        children.AddRange(new Control[]
        {
            BuildTelemetryChip("Sandbox", sandboxInfo),
            BuildTelemetryChip("Tools", tooling),
            BuildTelemetryChip("Gates", $"{approval}"),
            BuildTelemetryChip("Memory", _runtimeConfig?.AppMemory.Enabled == true ? "On" : "Off")
        });
        // The toggle is created without a handler or binding, so it only displays the Concise and
        // Verbose labels.
        children.Add(new ToggleSwitch
        {
            OnContent = "Concise",
            OffContent = "Verbose",
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        });

        // Multi-line metrics are flattened onto one line joined by two spaces.
        _telemetryText = new TextBlock
        {
            Text = string.Join("  ", svc.FormatMetrics().Split('\n'))
        };

        var panel = this.FindControl<WrapPanel>("TelemetryPanel");
        if (panel != null)
        {
            // Clearing first means each call replaces the chips rather than appending to them.
            panel.Children.Clear();
            foreach (var c in children) panel.Children.Add(c);
        }
    }

    /// <summary>
    /// Turns an approval request into a yes/no prompt and returns Accept or Decline under the same
    /// request id.
    /// </summary>
    private async Task<ApprovalRequestResult> HandleApprovalRequestAsync(ApprovalRequestArgs req)
    {
        // The leading "[Type]" is a format contract, because ShowDialogAsync parses the type back
        // out of the text before the first ']'.
        var str = $"[{req.ApprovalType}] {req.Title}\n{req.Description}";
        var result = await ShowDialogAsync(str);
        return new ApprovalRequestResult(req.RequestId, result ? ApprovalDecision.Accept : ApprovalDecision.Decline);
    }

    /// <summary>
    /// Shows a non-modal approval window and completes a TaskCompletionSource from whichever
    /// happens first: a button click or the window closing.
    /// </summary>
    private async Task<bool> ShowDialogAsync(string content)
    {
        // TrySetResult keeps only the first outcome, so later calls such as the Closed handler
        // after a click have no effect.
        var tcs = new TaskCompletionSource<bool>();
        var header = new TextBlock
        {
            Text = "Approval Required",
            Margin = new Thickness(0, 0, 0, 8)
        };
        var body = new TextBlock
        {
            Text = content,
            Margin = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap
        };
        var allow = new Button
        {
            Content = "Allow",
            Width = 70,
            Classes = { "primary" }
        };

        // Takes the text before the first ']' and trims the brackets. For example, "[Shell] Run
        // build" gives "Shell", which becomes "allow command".
        var typeStr = content.Split(']')[0].Trim('[');

        // Save preference checkbox
        var saveCb = new CheckBox
        {
            Content = $"Always {(typeStr == "File" ? "allow file" : typeStr.ToLowerInvariant() is "shell" or "command" ? "allow command" : "allow network")} operations",
            IsChecked = false
        };

        // The Always button approves and marks the choice as persistent, whatever the checkbox
        // says.
        var alwaysCmd = new Button
        {
            Content = "Always",
            Width = 70,
            Classes = { "secondary" }
        };

        // The Decline button is not kept in a variable and is reached below by position, so its
        // place in this tree must not change.
        var panel = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 4, Children =
            {
                header, body, saveCb,
                new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right, Children =
                    {
                        new Button { Content = "Decline", Width = 70, Classes = { "secondary" } },
                        allow, alwaysCmd
                    }
                }
            }
        };

        // Decline is child 0 of the WrapPanel at panel.Children[3]. Allow persists only when the
        // checkbox is ticked, and Always always persists.
        var approveAlways = false;
        ((Button)((WrapPanel)panel.Children[3]).Children[0]).Click += (_, _) => { approveAlways = false; tcs.TrySetResult(false); };
        allow.Click += (_, _) => { approveAlways = saveCb.IsChecked == true; tcs.TrySetResult(true); };
        alwaysCmd.Click += (_, _) => { approveAlways = true; tcs.TrySetResult(true); };

        var dlg = new Window
        {
            Width = 520, Height = 260, SizeToContent = global::Avalonia.Controls.SizeToContent.Width,
            Title = "Approval Needed", WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Panel { Children = { panel } }
        };
        // Closing the window any other way counts as a decline.
        dlg.Closed += (_, _) => tcs.TrySetResult(false);

        // Show with an owner is not modal. The await on the task is what suspends the caller until
        // an answer arrives.
        dlg.Show(this);
        var result = await tcs.Task;

        // Persist approval after dialog closes
        if (result && approveAlways && _providerService != null && _runtimeConfig != null)
        {
            // On a persistent approval, the approval mode is set to OnRequest and the updated
            // config is pushed to the agent runtime.
            _runtimeConfig.Approval.Mode = ApprovalMode.OnRequest;
            _providerService.AgentRuntime?.UpdateRuntimeConfig(_runtimeConfig);
        }

        // Button paths leave the window open, so it is closed here after the answer is known.
        dlg.Close();
        return result;
    }

    // ---

    private static async Task CopyToClipboard(Visual visual, string text)
    {
        // Resolves the clipboard through the visual's top-level window. When none is found the
        // copy silently does nothing.
        var clipboard = TopLevel.GetTopLevel(visual)?.Clipboard;
        if (clipboard != null) await global::Avalonia.Input.ClipboardExtensions.SetTextAsync(clipboard, text);
    }

    /// <summary>
    /// Shows a brief message in the ToastNotification text block, fading its parent panel and then
    /// hiding the text.
    /// </summary>
    private void ShowToast(string message, bool isError = false)
    {
        var t = this.FindControl<TextBlock>("ToastNotification");
        // The panel's first child is expected to be the Border that draws the toast background.
        var panel = t?.Parent as Panel;
        var borderElement = panel?.Children.FirstOrDefault() as Border;

        // Returns before any change when the toast text block or its panel is missing.
        if (t == null || panel == null) return;

        t.Text = message;

        var toastBg = FindBrush("ToastBackgroundBrush");

        if (borderElement != null)
        {
            // Falls back to a fixed color when the toast brushes are not found.
            borderElement.Background = toastBg ?? new SolidColorBrush(Color.Parse("#d4095c"));
            borderElement.BorderBrush = FindBrush("ToastBorderBrush") ?? new SolidColorBrush(Color.Parse("#d4095c"));
        }

        t.IsVisible = true;
        var fade = new Avalonia.Animation.Animation
        {
            Duration = TimeSpan.FromMilliseconds(1000),
            FillMode = FillMode.Forward,
            IterationCount = new IterationCount(1),
            Easing = new CubicEaseInOut(),
            Children =
            {
                // Hold full opacity for 70% of duration, then fade out over remaining 30%
                new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(Visual.OpacityProperty, 1.0) } },
                new KeyFrame { Cue = new Cue(0.7), Setters = { new Setter(Visual.OpacityProperty, 1.0) } },
                new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(Visual.OpacityProperty, 0.0) } }
            }
        };
        // The fade runs on the whole panel over one second and fills forward, so the panel stays
        // at opacity 0 until the next toast restarts it at 1.
        _ = fade.RunAsync(panel);
        // Stopping the previous timer keeps an earlier toast's tick from hiding a newer message
        // early.
        _toastTimer?.Stop();
        // The text is hidden at 1.5 seconds, half a second after the fade has finished.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // The timer stops itself on its first tick, so it fires only once.
        _toastTimer.Tick += (_, _) => { t.IsVisible = false; _toastTimer.Stop(); };
        _toastTimer.Start();
    }

    // ---

    private void OnThemeClick(object? sender, RoutedEventArgs e)
    {
        // Toggles first and then reads the new theme, so the tooltip and icon describe the next
        // switch.
        _themeService?.ToggleTheme();
        if (_themeService != null)
        {
            ApplyTheme(_themeService.CurrentTheme);
            if (_themeToggleBtn != null)
            {
                // In Dark mode the button shows a sun and offers Light, and the reverse in Light
                // mode.
                ToolTip.SetTip(_themeToggleBtn, _themeService.CurrentTheme == ThemeMode.Dark ? "Switch to Light Theme" : "Switch to Dark Theme");
                _themeToggleBtn.Content = _themeService.CurrentTheme == ThemeMode.Dark ? "☀" : "🌙";
            }
        }
    }

    /// <summary>
    /// Switches the application theme variant, then repaints the named window controls and rebuilds
    /// the chat bubbles with the matching brushes.
    /// </summary>
    private void ApplyTheme(ThemeMode theme)
    {
        // Switch user-selected application theme
        var avaloniaTheme = theme == ThemeMode.Dark
            ? global::Avalonia.Styling.ThemeVariant.Dark
            : global::Avalonia.Styling.ThemeVariant.Light;
        // The variant is set before the brush lookups below, which read brushes by key after the
        // change.
        if (Application.Current != null)
            Application.Current.RequestedThemeVariant = avaloniaTheme;

        // Any of these lookups can be null, and several assignments below skip a null brush.
        var chatBg = FindBrush("SurfaceBrush");
        var sidebarBg = FindBrush("SurfaceAltBrush");
        var inputBg = FindBrush("InputBackgroundBackgroundBrush");
        var inputBorderMultiline = FindBrush("InputBorderBackgroundBrush");
        var splitterActiveBrush = FindBrush("SubtleBorderBrush");

        // Apply to text boxes
        foreach (var (tb, bg) in new[] {
            ((TemplatedControl?)this.FindControl<TextBox>("InputBox"), inputBg),
            (this.FindControl<ComboBox>("PathComboBox"), inputBg),
        })
        {
            // The casts in the tuple array give a TextBox and a ComboBox one shared element type.
            // Missing controls are skipped.
            if (tb != null) tb.Background = bg;
        }

        // Apply to panels
        this.FindControl<Panel>("SessionListPanel")!.Background = sidebarBg;
        // These panels are dereferenced without a null check, so the named controls must exist in
        // the window.
        this.FindControl<Panel>("WorkspacePanel")!.Background = chatBg;
        this.FindControl<Panel>("ChatPanel")!.Background = chatBg;

        var inputBorder = this.FindControl<Border>("InputBorder");
        if (inputBorder != null)
        {
            inputBorder.Background = inputBg;
            inputBorder.BorderBrush = inputBorderMultiline;
        }

        var sidebarResizeSplitter = this.FindControl<GridSplitter>("SessionListPanelResizeSplitter");
        if (sidebarResizeSplitter != null)
        {
            // Falls back to the sidebar brush when the splitter brush is missing.
            sidebarResizeSplitter.Background = splitterActiveBrush ?? sidebarBg;
        }

        // File tree
        var fileTree = this.FindControl<TextBlock>("FileTreeView");
        if (fileTree != null)
            fileTree.Foreground = FindBrush("TextPrimaryBrush");

        // Provider combo
        var provCombo = this.FindControl<ComboBox>("ProviderCombo");
        if (provCombo != null)
        {
            provCombo.Background = inputBg;
            var borderBrush = FindBrush("InputBorderBackgroundBrush");
            // The combo's border is replaced only when the brush is found, so it otherwise keeps
            // its previous brush.
            if (borderBrush != null) provCombo.BorderBrush = borderBrush;
        }

        // Apply theme to chat message bubbles
        ApplyThemeToBubbles();
    }

    /// <summary>Walks all chat message controls and updates their colors for the current theme.</summary>
    private void ApplyThemeToBubbles()
    {
        // Regenerates message visuals for the current theme. It does nothing without a MessageList
        // control.
        var list = this.FindControl<ItemsControl>("MessageList");
        if (list == null) return;

        // Unlike BuildImageBubble, file cards take the theme from this flag.
        var isDark = _themeService?.CurrentTheme == ThemeMode.Dark;
        var userBg = FindBrush("MessageUserBackgroundBrush");
        var userBorder = FindBrush("MessageUserBorderBrush");
        var agentBg = FindBrush("MessageAssistantBackgroundBrush");
        var agentBorder = FindBrush("MessageAssistantBorderBrush");
        var systemBg = FindBrush("MessageSystemBackgroundBrush");
        var systemBorder = FindBrush("MessageSystemBorderBrush");
        var reasoningBg = FindBrush("MessageReasoningBackgroundBrush");
        var reasoningBorder = FindBrush("MessageReasoningBorderBrush");
        var toolBg = FindBrush("MessageToolBackgroundBrush");
        var toolBorder = FindBrush("MessageToolBorderBrush");
        var attachBg = FindBrush("MessageAttachmentBackgroundBrush");
        var attachBorder = FindBrush("MessageAttachmentBorderBrush");
        var errorBg = FindBrush("MessageErrorBackgroundBrush");
        var errorFg = FindBrush("ErrorForegroundBrush");
        var secondaryTextBrush = FindBrush("TextSecondaryBrush");
        var primaryTextBrush = FindBrush("TextPrimaryBrush");

        switch (list)
        {
            // Runs only when the list's ItemsSource is a sequence of ChatMessage. Any other source
            // is left untouched.
            case ItemsControl { ItemsSource: IEnumerable<ChatMessage> messages }:
                foreach (var message in messages)
                {
                    switch (message.Kind)
                    {
                        // User messages tagged "image" or "file" that have attachments become one
                        // card per attachment. This guarded case must stay above the plain User
                        // case.
                        case MessageKind.User when message.Tag is "image" or "file" && message.Attachments.Count is > 0:
                        {
                            foreach (var a in message.Attachments)
                            {
                                // The card type comes from the message tag, not from each
                                // attachment's MIME type.
                                var isImage = message.Tag == "image";
                                var card = isImage ? BuildImageBubble(a) : BuildFileBubble(a, isDark);
                                list.Items.Add(card);
                            }
                            break;
                        }
                        // Plain user and assistant bubbles have the themed brushes applied through
                        // SetBubbleColors.
                        case MessageKind.User:
                            list.Items.Add(SetBubbleColors(BuildUserBubble(message), userBg, userBorder));
                            break;
                        case MessageKind.Assistant:
                            list.Items.Add(SetBubbleColors(BuildAssistantBubble(message), agentBg, agentBorder));
                            break;
                        case MessageKind.Tool:
                        {
                            // Status precedence runs skipped, then failed (any line starting
                            // "[Error]"), then done (any announcement), then running. A
                            // running-tagged message with one clean announcement therefore shows "
                            // · done".
                            var statusSuffix = message.Tag == "skip" ? " · skipped"
                                : message.StreamingAnnouncements.Any(
                                    a => a.Lines.Any(x => x.StartsWith("[Error]"))
                                )
                                    ? " · failed"
                                    : message.StreamingAnnouncements.Any()
                                        ? " · done"
                                        : message.Tag == "running"
                                            ? " · running"
                                            : "";
                            // Skipped tool calls show their content, and all other tool calls show
                            // the full text.
                            var summary = message.Tag == "skip" ? message.Content : message.FullText;
                            var border = new Border
                            {
                                Background = toolBg,
                                BorderBrush = toolBorder,
                                BorderThickness = new Thickness(0),
                                CornerRadius = new CornerRadius(8), Padding = new Thickness(4, 2), Margin = new Thickness(0, 3, 0, 3),
                                Child = new StackPanel
                                {
                                    Spacing = 2, Children =
                                    {
                                        new TextBlock
                                        {
                                            Text = $"{summary}{statusSuffix}",
                                            FontSize = 11,
                                            Foreground = secondaryTextBrush
                                        }
                                    }
                                }
                            };
                            list.Items.Add(border);
                            break;
                        }
                        case MessageKind.System:
                        {
                            // A divider message becomes a centered timestamp under a rule. Other
                            // system messages become a bordered note.
                            var divider = message.IsDivider;
                            var border = new Border
                            {
                                Background = divider ? Brushes.Transparent : systemBg,
                                BorderBrush = divider ? Brushes.Transparent : systemBorder,
                                BorderThickness = divider ? new Thickness(0) : new Thickness(1),
                                CornerRadius = new CornerRadius(8), Padding = new Thickness(divider ? 0 : 10, 2)
                            };

                            if (divider)
                            {
                                // Invariant format with the month abbreviation, day and year, two
                                // spaces, then 24-hour time.
                                var timeText = message.Timestamp.ToString("MMM d, yyyy  HH:mm", CultureInfo.InvariantCulture);
                                list.Items.Add(new StackPanel
                                {
                                    Spacing = 0, Children =
                                    {
                                        new Separator { BorderBrush = errorFg, BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 0, 0, 2) },
                                        new TextBlock { Text = timeText, FontSize = 10, Foreground = errorFg, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) }
                                    }
                                });
                            }
                            else
                            {
                                // System notes use the error foreground brush, the same brush as
                                // the divider.
                                border.Child = new TextBlock { Text = message.Content, FontSize = 11, Foreground = errorFg };
                                list.Items.Add(border);
                            }
                            break;
                        }
                        case MessageKind.Reasoning:
                        {
                            var border = new Border
                            {
                                Background = reasoningBg,
                                BorderBrush = reasoningBorder,
                                BorderThickness = new Thickness(0),
                                CornerRadius = new CornerRadius(8), Padding = new Thickness(4, 2), Margin = new Thickness(0, 3, 0, 3),
                                Child = new StackPanel
                                {
                                    Spacing = 2, Children =
                                    {
                                        new TextBlock
                                        {
                                            Text = message.Content,
                                            FontSize = 11,
                                            Foreground = secondaryTextBrush
                                        }
                                    }
                                }
                            };
                            list.Items.Add(border);
                            break;
                        }
                        // Image messages render only attachments whose MIME type starts with
                        // "image/", compared case-insensitively.
                        case MessageKind.Image:
                        {
                            var images = message.Attachments.Where(a => a.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase));
                            foreach (var a in images) list.Items.Add(SetBubbleColors(BuildImageBubble(a), attachBg, attachBorder));
                            break;
                        }
                        // Errors are shown only when tagged "server" or "provider". Other error
                        // tags, and kinds with no case here, add nothing.
                        case MessageKind.Error when message.Tag is "server" or "provider":
                        {
                            var border = new Border
                            {
                                Background = errorBg,
                                BorderBrush = errorFg,
                                BorderThickness = new Thickness(0),
                                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6),
                                Child = new TextBlock
                                {
                                    Text = message.Content,
                                    FontSize = 12,
                                    Foreground = primaryTextBrush,
                                    TextWrapping = TextWrapping.Wrap
                                }
                            };
                            list.Items.Add(border);
                            break;
                        }
                    }
                }
                break;
        }
    }

    /// <summary>Sets background and border brushes on a labelled bubble border and returns it.</summary>
    private static Control SetBubbleColors(Control bubble, IBrush? bg, IBrush? border)
    {
        // Only a Border gets the brushes. Any other control comes back unchanged.
        if (bubble is Border b)
        {
            // A null brush leaves the existing brush in place.
            if (bg != null) b.Background = bg;
            if (border != null) b.BorderBrush = border;
        }
        return bubble;
    }

    /// <summary>Updates the source path and displays it in the path combo box.</summary>
    private void SetSourcePath(string path)
    {
        // A null path is stored as an empty string.
        _sourcePath = path ?? "";

        var combo = this.FindControl<ComboBox>("PathComboBox");
        if (combo != null)
        {
            // Check if already in list (avoid duplicates)
            var items = new List<object?>();
            // Keeps the last matching index. -1 means the path is not yet in the combo.
            int foundIndex = -1;
            // The copy in items mirrors combo.Items one to one, which lets its count give the
            // index of an appended path.
            for (var i = 0; i < combo.Items.Count; i++)
            {
                var item = combo.Items[i];
                items.Add(item);
                if (item is string s && s == path) foundIndex = i;
            }

            // Add new path
            if (foundIndex < 0 && !string.IsNullOrEmpty(path))
            {
                // For example, with "a" and "b" already listed, a new path "c" is appended at
                // index 2.
                items.Add(path);
                foundIndex = items.Count - 1;
                combo.Items.Add(path);
            }

            // An empty path that is not already listed leaves -1, which clears the selection.
            combo.SelectedIndex = foundIndex;
        }
    }
}
