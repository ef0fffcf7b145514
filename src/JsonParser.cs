/*
 * Parses JSON text by recursive descent over one string with a single forward-moving position,
 * _pos. Parse makes an instance per call, reads one value and then requires that only whitespace
 * remains. ReadValue dispatches on the first character to the object, array, string, literal or
 * number reader, and those call back into ReadValue for nested values. Each reader leaves _pos
 * just past what it consumed, and every error goes through Fail, which puts the current position
 * into the FormatException message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TalbeRa
{
    /// <summary>
    /// Minimal JSON reader: objects become Dictionary&lt;string, object&gt;, arrays
    /// List&lt;object&gt;, numbers double, plus string, bool and null. Invalid JSON throws
    /// FormatException.
    /// </summary>
    internal sealed class JsonParser
    {
        private readonly string _text;
        /// <summary>
        /// Index of the next unread character.
        /// </summary>
        private int _pos;

        private JsonParser(string text)
        {
            _text = text;
        }

        public static object Parse(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }
            JsonParser parser = new JsonParser(text);
            object value = parser.ReadValue();
            parser.SkipWhitespace();
            // Rejects trailing text, so "{} x" or two top-level values fail instead of the rest
            // being ignored.
            if (parser._pos != text.Length)
            {
                throw parser.Fail("多余的内容");
            }
            return value;
        }

        private object ReadValue()
        {
            SkipWhitespace();
            // Empty or whitespace-only input ends up here.
            if (_pos >= _text.Length)
            {
                throw Fail("意外的结尾");
            }
            char c = _text[_pos];
            switch (c)
            {
                case '{': return ReadObject();
                case '[': return ReadArray();
                case '"': return ReadString();
                case 't': ReadLiteral("true"); return true;
                case 'f': ReadLiteral("false"); return false;
                case 'n': ReadLiteral("null"); return null;
                default:
                    if (c == '-' || (c >= '0' && c <= '9'))
                    {
                        return ReadNumber();
                    }
                    throw Fail("意外的字符 '" + c + "'");
            }
        }

        private Dictionary<string, object> ReadObject()
        {
            // Keys compare ordinally. A key repeated in one object keeps its last value because
            // the indexer assignment below overwrites it.
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
            // Steps over the opening brace, which ReadValue has already matched.
            _pos++;
            SkipWhitespace();
            if (Peek() == '}')
            {
                _pos++;
                return result;
            }
            while (true)
            {
                SkipWhitespace();
                // Keys must be quoted strings. Because the loop returns here after a comma, a
                // trailing comma such as {"a":1,} also fails at this check.
                if (Peek() != '"')
                {
                    throw Fail("对象键必须是字符串");
                }
                string key = ReadString();
                SkipWhitespace();
                Expect(':');
                result[key] = ReadValue();
                SkipWhitespace();
                if (Peek() == ',')
                {
                    _pos++;
                    continue;
                }
                // Peek returns '\0' at the end of the text, so an unterminated object fails here
                // with a missing-brace error instead of an index error.
                Expect('}');
                return result;
            }
        }

        private List<object> ReadArray()
        {
            List<object> result = new List<object>();
            _pos++;
            SkipWhitespace();
            if (Peek() == ']')
            {
                _pos++;
                return result;
            }
            while (true)
            {
                result.Add(ReadValue());
                SkipWhitespace();
                // A trailing comma in an array, as in [1,], fails in the next ReadValue, which
                // treats ']' as an unexpected character.
                if (Peek() == ',')
                {
                    _pos++;
                    continue;
                }
                Expect(']');
                return result;
            }
        }

        private string ReadString()
        {
            StringBuilder sb = new StringBuilder();
            _pos++;
            while (true)
            {
                if (_pos >= _text.Length)
                {
                    throw Fail("字符串未结束");
                }
                char c = _text[_pos++];
                if (c == '"')
                {
                    return sb.ToString();
                }
                // Raw control characters such as a literal newline must be escaped inside strings.
                if (c < ' ')
                {
                    throw Fail("字符串含控制字符");
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (_pos >= _text.Length)
                {
                    throw Fail("字符串未结束");
                }
                char e = _text[_pos++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (_pos + 4 > _text.Length || !int.TryParse(_text.Substring(_pos, 4),
                            NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                        {
                            throw Fail("非法的 \\u 转义");
                        }
                        sb.Append((char)code);
                        _pos += 4;
                        break;
                    default:
                        throw Fail("非法的转义 \\" + e);
                }
            }
        }

        private double ReadNumber()
        {
            int start = _pos;
            if (Peek() == '-')
            {
                _pos++;
            }
            int digits = SkipDigits();
            // digits counts the integer part. More than one digit starting with 0 is rejected, so
            // "0" and "-0" pass but "01" fails. A leading '+' never gets here, because ReadValue
            // only sends '-' and digits.
            if (digits == 0 || (digits > 1 && _text[_pos - digits] == '0'))
            {
                throw Fail("非法的数字");
            }
            if (Peek() == '.')
            {
                _pos++;
                // A dot or an exponent marker needs at least one digit after it, so "1." and "1e"
                // fail.
                if (SkipDigits() == 0)
                {
                    throw Fail("非法的数字");
                }
            }
            if (Peek() == 'e' || Peek() == 'E')
            {
                _pos++;
                if (Peek() == '+' || Peek() == '-')
                {
                    _pos++;
                }
                if (SkipDigits() == 0)
                {
                    throw Fail("非法的数字");
                }
            }
            // The slice already matches the JSON number grammar. The invariant culture keeps '.'
            // as the decimal point whatever the system locale.
            return double.Parse(_text.Substring(start, _pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private int SkipDigits()
        {
            int start = _pos;
            while (_pos < _text.Length && _text[_pos] >= '0' && _text[_pos] <= '9')
            {
                _pos++;
            }
            return _pos - start;
        }

        private void ReadLiteral(string literal)
        {
            // Compares at most literal.Length characters from _pos, so a shorter remainder such as
            // "tru" at the end fails. Text right after the literal, as in "truex", is left for the
            // caller, which then rejects it.
            if (string.CompareOrdinal(_text, _pos, literal, 0, literal.Length) != 0)
            {
                throw Fail("非法的字面量");
            }
            _pos += literal.Length;
        }

        private void Expect(char c)
        {
            if (Peek() != c)
            {
                throw Fail("缺少 '" + c + "'");
            }
            _pos++;
        }

        private char Peek()
        {
            return _pos < _text.Length ? _text[_pos] : '\0';
        }

        private void SkipWhitespace()
        {
            // Skips only the four JSON whitespace characters.
            while (_pos < _text.Length && (_text[_pos] == ' ' || _text[_pos] == '\t'
                || _text[_pos] == '\n' || _text[_pos] == '\r'))
            {
                _pos++;
            }
        }

        private FormatException Fail(string reason)
        {
            return new FormatException("JSON 解析失败（位置 " + _pos.ToString(CultureInfo.InvariantCulture) + "）: " + reason);
        }
    }
}
