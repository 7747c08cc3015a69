/*
 * Saves which character sits at the top of a TextBox's view, its pixel offset and the selection,
 * and puts them back after resizing or loading. Scrolls and selection changes update the saved
 * state. The restoring flag stops the restore's own scrolling and selecting from overwriting it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace TechKit.App.EvidenceReview;

internal sealed class AnalysisReadingPosition
{
    readonly TextBox textBox;
    int firstCharacter;
    double characterTop;
    bool restoring;
    int selectionStart, selectionLength;

    public AnalysisReadingPosition(TextBox textBox)
    {
        this.textBox = textBox;
        textBox.SelectionChanged += (_, _) =>
        {
            if (restoring) return;
            selectionStart = textBox.SelectionStart;
            selectionLength = textBox.SelectionLength;
        };
        textBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
        {
            // Scrolls that come with an extent or viewport change are caused by re-layout, not the
            // reader, so saving them would lose the old position.
            if (!restoring && e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0) Capture();
        }));
        textBox.SizeChanged += (_, _) => RestoreAfterLayout();
        textBox.Loaded += (_, _) => RestoreAfterLayout();
    }

    public void Capture()
    {
        if (restoring || !textBox.IsLoaded) return;
        var line = textBox.GetFirstVisibleLineIndex();
        if (line < 0) return;
        // The previous anchor stays while it is still on the first visible line; otherwise the
        // anchor becomes the start of that line.
        if (firstCharacter > textBox.Text.Length || textBox.GetLineIndexFromCharacterIndex(firstCharacter) != line)
            firstCharacter = Math.Max(0, textBox.GetCharacterIndexFromLineIndex(line));
        var rectangle = textBox.GetRectFromCharacterIndex(firstCharacter);
        characterTop = rectangle.IsEmpty ? 0 : rectangle.Top;
        selectionStart = textBox.SelectionStart;
        selectionLength = textBox.SelectionLength;
    }

    public void RestoreAfterLayout()
    {
        if (restoring) return;
        // Set before queueing, so repeated size changes start only one pending restore.
        restoring = true;
        textBox.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            try
            {
                if (!textBox.IsLoaded) return;
                textBox.UpdateLayout();
                // Selection is clamped to the current text: with length 10, start 12 and length 5
                // become Select(10, 0).
                textBox.Select(
                    Math.Min(selectionStart, textBox.Text.Length),
                    Math.Min(selectionLength, textBox.Text.Length - Math.Min(selectionStart, textBox.Text.Length)));
                var target = Math.Min(firstCharacter, textBox.Text.Length);
                var line = textBox.GetLineIndexFromCharacterIndex(target);
                if (line < 0) return;
                textBox.ScrollToLine(line);
                textBox.UpdateLayout();
                // After ScrollToLine, a rectangle top of 30 and a saved top of -8 scroll down by
                // 38 pixels.
                var rectangle = textBox.GetRectFromCharacterIndex(target);
                if (!rectangle.IsEmpty)
                    textBox.ScrollToVerticalOffset(textBox.VerticalOffset + rectangle.Top - characterTop);
            }
            finally { restoring = false; }
        });
    }
}
