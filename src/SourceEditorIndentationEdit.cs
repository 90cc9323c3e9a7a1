/*
 * Immutable record of text plus the selection to apply after an indentation edit.
 */
namespace GScriptStudio;

public sealed record SourceEditorIndentationEdit(
    string Text,
    int SelectionStart,
    int SelectionLength);
