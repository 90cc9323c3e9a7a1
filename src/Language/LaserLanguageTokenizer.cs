/*
 * Splits laser-language source into a flat token list, recording a 1-based line and column for
 * each token and collecting diagnostics instead of throwing. Tokenize walks the text once and
 * chooses a token from the current character. Whitespace and comments are skipped, line breaks
 * become NewLine tokens, and an EndOfFile token is appended last. All position state lives in the
 * index, line and column fields, so a second call on the same instance only appends another
 * EndOfFile token to the same list.
 */
using System.Text;

namespace GScriptStudio.Language;

public sealed class LaserLanguageTokenizer
{
    private readonly string source;
    /// <summary>
    /// Errors accumulate here and scanning continues, so one bad character does not hide later
    /// problems.
    /// </summary>
    private readonly List<LaserLanguageDiagnostic> diagnostics = new();
    private readonly List<LaserLanguageToken> tokens = new();

    private int index;
    private int line = 1;
    private int column = 1;

    public LaserLanguageTokenizer(string source)
    {
        this.source = source;
    }

    public IReadOnlyList<LaserLanguageDiagnostic> Diagnostics => diagnostics;

    public IReadOnlyList<LaserLanguageToken> Tokenize()
    {
        while (index < source.Length)
        {
            var current = source[index];

            // Line breaks are tested before the general whitespace check because char.IsWhiteSpace
            // is also true for '\r' and '\n', and they must produce NewLine tokens and advance the
            // line counter.
            if (current is '\n' or '\r')
            {
                AddNewLineToken();
                continue;
            }

            if (char.IsWhiteSpace(current))
            {
                Advance();
                continue;
            }

            // Comments are checked before the '/' case, so "//" is skipped as a comment rather
            // than read as two Slash tokens.
            if (StartsComment())
            {
                SkipComment();
                continue;
            }

            if (current == '{')
            {
                AddToken(LaserLanguageTokenKind.OpenBrace, "{", line, column);
                Advance();
                continue;
            }

            if (current == '}')
            {
                AddToken(LaserLanguageTokenKind.CloseBrace, "}", line, column);
                Advance();
                continue;
            }

            if (current == '(')
            {
                AddToken(LaserLanguageTokenKind.OpenParen, "(", line, column);
                Advance();
                continue;
            }

            if (current == ')')
            {
                AddToken(LaserLanguageTokenKind.CloseParen, ")", line, column);
                Advance();
                continue;
            }

            if (current == ',')
            {
                AddToken(LaserLanguageTokenKind.Comma, ",", line, column);
                Advance();
                continue;
            }

            if (current == '+')
            {
                AddToken(LaserLanguageTokenKind.Plus, "+", line, column);
                Advance();
                continue;
            }

            // A minus sign is always its own token, so "-5" yields Minus then Number "5", and
            // numbers are never negative at this level.
            if (current == '-')
            {
                AddToken(LaserLanguageTokenKind.Minus, "-", line, column);
                Advance();
                continue;
            }

            if (current == '*')
            {
                AddToken(LaserLanguageTokenKind.Star, "*", line, column);
                Advance();
                continue;
            }

            if (current == '/')
            {
                AddToken(LaserLanguageTokenKind.Slash, "/", line, column);
                Advance();
                continue;
            }

            if (current == '"')
            {
                AddStringToken();
                continue;
            }

            if (current == '=')
            {
                // Two-character operators use Peek, so "==" becomes one DoubleEquals token rather
                // than two Equals tokens.
                if (Peek(1) == '=')
                {
                    AddToken(LaserLanguageTokenKind.DoubleEquals, "==", line, column);
                    Advance();
                    Advance();
                    continue;
                }
                else
                {
                    AddToken(LaserLanguageTokenKind.Equals, "=", line, column);
                    Advance();
                    continue;
                }
            }

            if (current == '!')
            {
                if (Peek(1) == '=')
                {
                    AddToken(LaserLanguageTokenKind.NotEquals, "!=", line, column);
                    Advance();
                    Advance();
                    continue;
                }
                else
                {
                    // A lone '!' has no token kind, so it is reported and skipped.
                    diagnostics.Add(new LaserLanguageDiagnostic(line, column, $"Unexpected character '{current}'."));
                    Advance();
                    continue;
                }
            }

            if (current == '<')
            {
                if (Peek(1) == '=')
                {
                    AddToken(LaserLanguageTokenKind.LessThanOrEqual, "<=", line, column);
                    Advance();
                    Advance();
                    continue;
                }
                else
                {
                    AddToken(LaserLanguageTokenKind.LessThan, "<", line, column);
                    Advance();
                    continue;
                }
            }

            if (current == '>')
            {
                if (Peek(1) == '=')
                {
                    AddToken(LaserLanguageTokenKind.GreaterThanOrEqual, ">=", line, column);
                    Advance();
                    Advance();
                    continue;
                }
                else
                {
                    AddToken(LaserLanguageTokenKind.GreaterThan, ">", line, column);
                    Advance();
                    continue;
                }
            }

            // Identifiers must start with a letter, so a leading digit or '.' falls through to the
            // number check.
            if (IsIdentifierStart(current))
            {
                AddIdentifierToken();
                continue;
            }

            if (IsNumberStart())
            {
                AddNumberToken();
                continue;
            }

            // Any other character is reported and consumed, so the loop always makes progress.
            diagnostics.Add(new LaserLanguageDiagnostic(line, column, $"Unexpected character '{current}'."));
            Advance();
        }

        AddToken(LaserLanguageTokenKind.EndOfFile, string.Empty, line, column);
        return tokens;
    }

    private void AddNewLineToken()
    {
        AddToken(LaserLanguageTokenKind.NewLine, string.Empty, line, column);

        // "\r\n" counts as one line break, while a lone '\r' or '\n' also counts as one.
        if (source[index] == '\r' && Peek(1) == '\n')
        {
            // The index is moved directly instead of through Advance because the column is reset
            // to 1 right after.
            index += 2;
        }
        else
        {
            index++;
        }

        line++;
        column = 1;
    }

    private void AddIdentifierToken()
    {
        var start = index;
        // The start column is captured before advancing so the token reports where it begins.
        var tokenColumn = column;

        // IsIdentifierPart accepts '-', so "x-1" is read as one identifier rather than a
        // subtraction.
        while (index < source.Length && IsIdentifierPart(source[index]))
        {
            Advance();
        }

        AddToken(LaserLanguageTokenKind.Identifier, source[start..index], line, tokenColumn);
    }

    private void AddNumberToken()
    {
        var start = index;
        var tokenColumn = column;

        while (index < source.Length && char.IsDigit(source[index]))
        {
            Advance();
        }

        // At most one fraction part is read: "1.5" and "1." are single Number tokens, and "1.2.3"
        // becomes Number "1.2" followed by Number ".3", because a '.' followed by a digit starts a
        // new number.
        if (index < source.Length && source[index] == '.')
        {
            Advance();
            while (index < source.Length && char.IsDigit(source[index]))
            {
                Advance();
            }
        }

        AddToken(LaserLanguageTokenKind.Number, source[start..index], line, tokenColumn);
    }

    private void AddStringToken()
    {
        var tokenColumn = column;
        Advance(); // consume opening quote

        var sb = new StringBuilder();
        while (index < source.Length)
        {
            var c = source[index];

            if (c == '"')
            {
                Advance(); // consume closing quote
                AddToken(LaserLanguageTokenKind.String, sb.ToString(), line, tokenColumn);
                return;
            }

            // At a line break the literal is reported and no String token is added. The break
            // itself is not consumed, so the main loop still emits its NewLine.
            if (c is '\n' or '\r')
            {
                diagnostics.Add(new LaserLanguageDiagnostic(line, tokenColumn, "Unterminated string literal."));
                return;
            }

            if (c == '\\')
            {
                // Only \" and \\ are escapes; any other backslash sequence, such as \n, is kept as
                // its two literal characters.
                var next = Peek(1);
                if (next is '"' or '\\')
                {
                    sb.Append(next);
                    Advance();
                    Advance();
                    continue;
                }
            }

            sb.Append(c);
            Advance();
        }

        // Reached only when input ends before a closing quote.
        diagnostics.Add(new LaserLanguageDiagnostic(line, tokenColumn, "Unterminated string literal."));
    }

    private bool StartsComment()
    {
        // '#', ';' and "//" each start a comment that runs to the end of the line.
        return source[index] == '#' || source[index] == ';' || (source[index] == '/' && Peek(1) == '/');
    }

    private void SkipComment()
    {
        // The scan stops before the line break so the main loop still emits a NewLine for it.
        while (index < source.Length && source[index] is not ('\r' or '\n'))
        {
            Advance();
        }
    }

    private bool IsNumberStart()
    {
        var current = source[index];

        if (char.IsDigit(current))
        {
            return true;
        }

        // A leading dot counts only when a digit follows, so ".5" is a number but a lone "." is
        // reported as unexpected.
        return current == '.' && char.IsDigit(Peek(1));
    }

    private static bool IsIdentifierStart(char value)
    {
        return char.IsLetter(value);
    }

    private static bool IsIdentifierPart(char value)
    {
        return char.IsLetterOrDigit(value) || value is '-' or '_';
    }

    private char Peek(int offset)
    {
        var target = index + offset;
        // Reading past the end returns '\0', which matches none of the characters compared against
        // and fails IsDigit, so callers need no bounds check.
        return target < source.Length ? source[target] : '\0';
    }

    private void Advance()
    {
        // The column advances by one UTF-16 char, so a tab also counts as one column.
        index++;
        column++;
    }

    private void AddToken(LaserLanguageTokenKind kind, string text, int tokenLine, int tokenColumn)
    {
        tokens.Add(new LaserLanguageToken(kind, text, tokenLine, tokenColumn));
    }
}
