/*
 * Provides text-only helpers behind a code editor's indentation keys. They indent or unindent
 * every line a selection touches, pad to the next tab stop, and start a new line with the current
 * line's leading whitespace. Each helper takes the full text plus selection or caret offsets and
 * returns either a string or an edit that holds the new text and the selection to apply. Line
 * starts are found by searching for '\n', so both '\r\n' and '\n' endings work. The line-range
 * change edits a StringBuilder while tracking how far its edits move the selection start and end.
 */
using System;

namespace GScriptStudio
{
    public static class SourceEditorIndentation
    {
        /// <summary>
        /// Width of one indent level and the spacing of tab stops. Indenting inserts this many
        /// spaces, and unindenting removes up to this many.
        /// </summary>
        public const int TabSize = 2;

        public static SourceEditorIndentationEdit IndentSelectedLines(
            string text,
            int selectionStart,
            int selectionLength)
        {
            return ChangeSelectedLineIndentation(text, selectionStart, selectionLength, indent: true);
        }

        public static SourceEditorIndentationEdit UnindentSelectedLines(
            string text,
            int selectionStart,
            int selectionLength)
        {
            return ChangeSelectedLineIndentation(text, selectionStart, selectionLength, indent: false);
        }

        public static string CreateTabStopSpaces(string text, int lineStartIndex, int caretIndex)
        {
            int visualColumn = GetVisualColumn(text, lineStartIndex, caretIndex);
            // This always gives 1 to TabSize spaces. Column 3 gives 2 - 1 = 1 space to reach
            // column 4, and column 4 gives 2 spaces to reach column 6.
            int spaceCount = TabSize - (visualColumn % TabSize);
            return new string(' ', spaceCount);
        }

        public static string CreateIndentedNewLine(string text, int caretIndex)
        {
            int lineStart = GetLineStart(text, caretIndex);
            int indentEnd = lineStart;

            // Copies the whole leading run of spaces and tabs on the caret's line, even when the
            // caret sits inside that run; a '\r' or any other character ends the run.
            while (indentEnd < text.Length && (text[indentEnd] == ' ' || text[indentEnd] == '\t'))
            {
                indentEnd++;
            }

            // Environment.NewLine is "\r\n" on Windows, so the inserted break follows the platform
            // rather than the text's own line endings.
            return Environment.NewLine + text[lineStart..indentEnd];
        }

        public static SourceEditorIndentationEdit InsertIndentedNewLine(string text, int selectionStart)
        {
            string newLineText = CreateIndentedNewLine(text, selectionStart);
            string updatedText = text.Insert(selectionStart, newLineText);
            // The caret lands after the copied indentation, with an empty selection.
            return new SourceEditorIndentationEdit(updatedText, selectionStart + newLineText.Length, 0);
        }

        public static int GetVisualColumn(string text, int lineStartIndex, int caretIndex)
        {
            int visualColumn = 0;
            // Offsets are clamped into the text, and a caret before the line start yields column
            // 0.
            int safeLineStart = Math.Clamp(lineStartIndex, 0, text.Length);
            int safeCaret = Math.Clamp(caretIndex, safeLineStart, text.Length);

            for (int index = safeLineStart; index < safeCaret; index++)
            {
                if (text[index] == '\t')
                {
                    // A tab jumps to the next multiple of TabSize. For "a\tb", the columns run 1,
                    // 2, 3.
                    visualColumn += TabSize - (visualColumn % TabSize);
                    continue;
                }

                visualColumn++;
            }

            return visualColumn;
        }

        public static bool SelectionSpansMultipleLines(string text, int selectionStart, int selectionLength)
        {
            // An empty selection is only a caret, so it never spans lines.
            if (selectionLength <= 0)
            {
                return false;
            }

            int safeStart = Math.Clamp(selectionStart, 0, text.Length);
            int safeLength = Math.Clamp(selectionLength, 0, text.Length - safeStart);
            // A lone '\r' counts as a break here, although line starts elsewhere are found only by
            // '\n'.
            return text.AsSpan(safeStart, safeLength).ContainsAny('\r', '\n');
        }

        private static SourceEditorIndentationEdit ChangeSelectedLineIndentation(
            string text,
            int selectionStart,
            int selectionLength,
            bool indent)
        {
            // Example: in "ab\ncd\nef", selecting 1..5 ("b\ncd") covers the lines starting at 0
            // and 3. Indenting gives "  ab\n  cd\nef", and the selection becomes start 3, length
            // 6, which is still "b\n  cd".
            int safeSelectionStart = Math.Clamp(selectionStart, 0, text.Length);
            int safeSelectionLength = Math.Clamp(selectionLength, 0, text.Length - safeSelectionStart);
            int selectionEnd = safeSelectionStart + safeSelectionLength;
            int lineRangeStart = GetLineStart(text, safeSelectionStart);
            // The last line is found from the caret just after the last selected character, so a
            // selection ending just after a line break does not touch the following line.
            int lineRangeEnd = GetLineStart(text, GetLastSelectedLineCharacterIndex(text, safeSelectionStart, selectionEnd) + 1);
            var builder = new System.Text.StringBuilder(text);
            // The start delta is the shift of the selection start. The length delta sums every
            // line's shift and is reduced by the start delta at the end, because the first line's
            // change moves both ends.
            int selectionStartDelta = 0;
            int selectionLengthDelta = 0;
            int lineStart = lineRangeStart;

            // Adding each delta keeps lineRangeEnd in builder coordinates, so the last line is
            // still reached after earlier lines grow or shrink.
            while (lineStart <= lineRangeEnd)
            {
                int delta = indent
                    ? IndentLine(builder, lineStart)
                    : UnindentLine(builder, lineStart);

                // Only the first line can start before the selection. Its change moves the
                // selection start, and every line's change counts toward the length. A removal
                // counts only up to a selection start or end that lies inside it.
                if (lineStart < safeSelectionStart)
                {
                    // Example: unindenting "    ab" with the caret at 1 removes 2 spaces, but the
                    // start moves by only max(-2, 0 - 1) = -1, so it lands at 0.
                    selectionStartDelta += Math.Max(delta, lineStart - safeSelectionStart);
                }

                selectionLengthDelta += Math.Max(delta, lineStart - selectionEnd);
                lineRangeEnd += delta;

                // A result of -1 means no '\n' follows, so the line just edited was the last line
                // of the text.
                lineStart = GetNextLineStart(builder, lineStart);
                if (lineStart < 0)
                {
                    break;
                }
            }

            string updatedText = builder.ToString();
            int updatedSelectionStart = safeSelectionStart + selectionStartDelta;
            int updatedSelectionLength = safeSelectionLength + selectionLengthDelta - selectionStartDelta;
            return new SourceEditorIndentationEdit(updatedText, updatedSelectionStart, updatedSelectionLength);
        }

        private static int IndentLine(System.Text.StringBuilder builder, int lineStart)
        {
            // Blank lines get the spaces too.
            builder.Insert(lineStart, new string(' ', TabSize));
            return TabSize;
        }

        private static int UnindentLine(System.Text.StringBuilder builder, int lineStart)
        {
            // An empty last line after a trailing break has nothing to remove.
            if (lineStart >= builder.Length)
            {
                return 0;
            }

            // A leading tab counts as one full level and is removed on its own, even if spaces
            // follow it.
            if (builder[lineStart] == '\t')
            {
                builder.Remove(lineStart, 1);
                return -1;
            }

            int spaceCount = 0;
            // Only spaces at the very start are taken, at most TabSize of them. A line that starts
            // with one space and then a tab loses only that space.
            while (spaceCount < TabSize &&
                   lineStart + spaceCount < builder.Length &&
                   builder[lineStart + spaceCount] == ' ')
            {
                spaceCount++;
            }

            if (spaceCount == 0)
            {
                return 0;
            }

            builder.Remove(lineStart, spaceCount);
            return -spaceCount;
        }

        public static int GetLineStart(string text, int characterIndex)
        {
            int safeCharacterIndex = Math.Clamp(characterIndex, 0, text.Length);
            // The search starts one character before the caret, so a caret on its own line's '\n'
            // stays on that line, and a trailing '\n' still yields the empty line after it.
            if (safeCharacterIndex == 0)
            {
                return 0;
            }

            // Example: in "ab\ncd", index 3 finds the '\n' at 2 and returns 3. Index 2, which is
            // the break itself, finds no '\n' before it and returns 0.
            int lineBreakIndex = text.LastIndexOf('\n', safeCharacterIndex - 1);
            return lineBreakIndex < 0 ? 0 : lineBreakIndex + 1;
        }

        private static int GetLastSelectedLineCharacterIndex(string text, int selectionStart, int selectionEnd)
        {
            // An empty selection uses its start; otherwise this is the last selected character.
            // Example: in "ab\r\ncd", selecting 0..4 ends on the '\n' at 3, steps back to the '\r'
            // at 2 and then to 1, so only the first line changes.
            int lastCharacterIndex = Math.Max(selectionStart, selectionEnd - 1);
            if (lastCharacterIndex < text.Length && text[lastCharacterIndex] == '\n')
            {
                lastCharacterIndex--;
            }

            // After the '\n' step the index can be -1, when the selection sits on a '\n' at the
            // very start. The > 0 check skips the '\r' step in that case and when '\r' is the
            // first character.
            if (lastCharacterIndex > 0 && lastCharacterIndex < text.Length && text[lastCharacterIndex] == '\r')
            {
                lastCharacterIndex--;
            }

            return lastCharacterIndex;
        }

        private static int GetNextLineStart(System.Text.StringBuilder builder, int lineStart)
        {
            // Scans the builder rather than the original text, so it sees lines already shifted by
            // earlier edits.
            for (int index = lineStart; index < builder.Length; index++)
            {
                if (builder[index] == '\n')
                {
                    return index + 1;
                }
            }

            return -1;
        }
    }
}
