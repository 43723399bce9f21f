/*
 * Decodes UTF-8 bytes and parses exactly one JSON value by recursive descent over one string, with
 * a position passed by reference that each helper moves past what it consumed. Value picks the
 * kind from the first non-whitespace character and calls itself for members and elements. Objects
 * refuse repeated names and nesting is capped. Only JSON's own grammar is allowed, so comments,
 * single quotes, trailing commas and text after the value all throw FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// Strict JSON reader for the signed feed: objects become Dictionary&lt;string, object&gt;, arrays
/// List&lt;object&gt;, strings string, numbers Number with the literal kept exactly as written.
/// </summary>
internal static class StrictJson
{
    /// <summary>A number literal, kept as text so callers decide which forms they accept.</summary>
    internal sealed class Number
    {
        internal readonly string Text;
        internal Number(string text) { Text = text; }
    }

    /// <summary>
    /// Nesting deeper than this is refused, so a hostile file beside setup fails as a bad feed
    /// rather than exhausting the stack.
    /// </summary>
    private const int MaximumDepth = 64;

    /// <summary>
    /// Throws FormatException for malformed JSON, or DecoderFallbackException from the throwing
    /// decoder for invalid UTF-8.
    /// </summary>
    internal static object Parse(byte[] utf8)
    {
        // The throwing decoder refuses invalid UTF-8 instead of replacing it.
        string text = new UTF8Encoding(false, true).GetString(utf8);
        int position = 0;
        // Parsing starts at depth 0. Whitespace after the value is skipped so that any character
        // left over, such as a trailing x, fails the length check.
        object value = Value(text, ref position, 0);
        SkipWhitespace(text, ref position);
        if (position != text.Length) throw Fail("Unexpected text after the JSON value.");
        return value;
    }

    private static object Value(string text, ref int position, int depth)
    {
        // The top value is at depth 0, so 64 nested brackets around a 1 pass (the 1 sits at depth
        // 64), while 65 fail (the 1 would be at depth 65).
        if (depth > MaximumDepth) throw Fail("JSON nested too deeply.");
        SkipWhitespace(text, ref position);
        if (position >= text.Length) throw Fail("Unexpected end of JSON.");
        char c = text[position];
        if (c == '{')
        {
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
            position++; SkipWhitespace(text, ref position);
            // An empty object is taken here. After this point a name must follow, so {"a":1,}
            // fails at the name check after the comma.
            if (Take(text, ref position, '}')) return result;
            do
            {
                SkipWhitespace(text, ref position);
                if (position >= text.Length || text[position] != '"') throw Fail("Expected a JSON property name.");
                string name = String(text, ref position);
                SkipWhitespace(text, ref position);
                if (!Take(text, ref position, ':')) throw Fail("Expected ':' in a JSON object.");
                if (result.ContainsKey(name)) throw Fail("Duplicate JSON property name.");
                result.Add(name, Value(text, ref position, depth + 1));
                SkipWhitespace(text, ref position);
            } while (Take(text, ref position, ','));
            if (!Take(text, ref position, '}')) throw Fail("Expected ',' or '}' in a JSON object.");
            return result;
        }
        if (c == '[')
        {
            List<object> result = new List<object>();
            position++; SkipWhitespace(text, ref position);
            // After a comma a value is required, so in [1,] the ']' reaches NumberText and fails
            // there.
            if (Take(text, ref position, ']')) return result;
            do
            {
                result.Add(Value(text, ref position, depth + 1));
                SkipWhitespace(text, ref position);
            } while (Take(text, ref position, ','));
            if (!Take(text, ref position, ']')) throw Fail("Expected ',' or ']' in a JSON array.");
            return result;
        }
        if (c == '"') return String(text, ref position);
        // Word compares only the literal's characters, so truex leaves the x behind, and the
        // caller's separator or end check then fails.
        if (Word(text, ref position, "true")) return true;
        if (Word(text, ref position, "false")) return false;
        if (Word(text, ref position, "null")) return null;
        return new Number(NumberText(text, ref position));
    }

    private static string String(string text, ref int position)
    {
        StringBuilder result = new StringBuilder();
        position++;
        while (true)
        {
            if (position >= text.Length) throw Fail("Unterminated JSON string.");
            char c = text[position++];
            if (c == '"') return result.ToString();
            // Raw characters below U+0020, a tab among them, must be escaped.
            if (c < 0x20) throw Fail("Control character in a JSON string.");
            if (c != '\\') { result.Append(c); continue; }
            if (position >= text.Length) throw Fail("Unterminated JSON string.");
            char escape = text[position++];
            switch (escape)
            {
                case '"': case '\\': case '/': result.Append(escape); break;
                case 'b': result.Append('\b'); break;
                case 'f': result.Append('\f'); break;
                case 'n': result.Append('\n'); break;
                case 'r': result.Append('\r'); break;
                case 't': result.Append('\t'); break;
                case 'u':
                    int code;
                    // The four hex digits give one UTF-16 code unit, which is appended as it is.
                    // Fewer than four characters left, or a non-hex character, fails.
                    if (position + 4 > text.Length || !int.TryParse(text.Substring(position, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) throw Fail("Bad \\u escape in a JSON string.");
                    result.Append((char)code); position += 4; break;
                default: throw Fail("Bad escape in a JSON string.");
            }
        }
    }

    // -?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?
    private static string NumberText(string text, ref int position)
    {
        // Example: -0.5e+3 takes the '-', a lone '0', then ".5", then "e+3". With 01, only "0" is
        // returned and the 1 is left for the caller's separator check. 1. and 1e fail because no
        // digits follow.
        int start = position;
        Take(text, ref position, '-');
        if (Take(text, ref position, '0')) { }
        else if (position < text.Length && text[position] >= '1' && text[position] <= '9') Digits(text, ref position);
        else throw Fail("Unexpected character in JSON.");
        if (Take(text, ref position, '.') && Digits(text, ref position) == 0) throw Fail("Bad JSON number.");
        if (Take(text, ref position, 'e') || Take(text, ref position, 'E'))
        {
            // At most one sign is taken: '+' is tried first, and '-' only if '+' is absent.
            if (!Take(text, ref position, '+')) Take(text, ref position, '-');
            if (Digits(text, ref position) == 0) throw Fail("Bad JSON number.");
        }
        return text.Substring(start, position - start);
    }

    private static int Digits(string text, ref int position)
    {
        int start = position;
        while (position < text.Length && text[position] >= '0' && text[position] <= '9') position++;
        // Returns how many digits were consumed, and callers test that count for zero.
        return position - start;
    }

    private static bool Word(string text, ref int position, string word)
    {
        if (string.CompareOrdinal(text, position, word, 0, word.Length) != 0) return false;
        position += word.Length;
        return true;
    }

    private static bool Take(string text, ref int position, char expected)
    {
        // Consumes a character only when it matches, so optional characters can be tried without
        // moving on a miss.
        if (position >= text.Length || text[position] != expected) return false;
        position++;
        return true;
    }

    /// <summary>
    /// Only space, tab, newline and carriage return count as whitespace; other Unicode spaces are
    /// errors.
    /// </summary>
    private static void SkipWhitespace(string text, ref int position)
    {
        while (position < text.Length && (text[position] == ' ' || text[position] == '\t' || text[position] == '\n' || text[position] == '\r')) position++;
    }

    /// <summary>
    /// Returned rather than thrown, so each call site reads throw Fail(...) and the compiler sees
    /// that path end.
    /// </summary>
    private static FormatException Fail(string message) { return new FormatException(message); }
}
