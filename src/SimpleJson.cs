/*
 * Reads a flat JSON object whose keys and values are all strings, in one forward scan driven by a
 * position index. TryParseStringMap walks the structure: brace, then key, colon, value, and comma
 * or brace. It hands each quoted string to TryReadString, which decodes escapes and moves the
 * shared position past the closing quote. The first problem ends the parse with a message from
 * Describe that carries the character offset. Numbers, booleans, null, arrays and nested objects
 * are rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MovingPlatform
{
    /// <summary>
    /// 极简 JSON 读取：只认“键、值都是字符串”的扁平对象，专供翻译文件使用。
    /// </summary>
    internal static class SimpleJson
    {
        /// <summary>
        /// 解析形如 {"key": "text", ...} 的扁平对象。
        /// 支持 JSON 字符串转义（\" \\ \/ \b \f \n \r \t \uXXXX）与空白；重复键以后出现者为准。
        /// 失败时返回 false，map 为 null，error 写明错误内容与字符偏移（从 0 起算）。
        /// </summary>
        internal static bool TryParseStringMap(string text, out Dictionary<string, string> map, out string error)
        {
            map = null;
            error = null;
            if (text == null)
            {
                error = "文本为 null";
                return false;
            }

            // Ordinal comparison keeps keys that differ only in case apart.
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            int pos = SkipWhitespace(text, 0);
            if (pos >= text.Length || text[pos] != '{')
            {
                error = Describe(text, pos, "期望 '{'：内容不是 JSON 对象");
                return false;
            }

            // An empty object is handled separately, so the loop below always expects a key first.
            pos = SkipWhitespace(text, pos + 1);
            // 空对象 {}
            if (pos < text.Length && text[pos] == '}')
            {
                pos++;
            }
            else
            {
                while (true)
                {
                    // This also rejects a trailing comma. In {"a":"b",} the '}' after the comma is
                    // not a quote.
                    if (pos >= text.Length || text[pos] != '"')
                    {
                        error = Describe(text, pos, "期望用双引号括起的键");
                        return false;
                    }

                    string key;
                    // When TryReadString fails, it has already filled in error.
                    if (!TryReadString(text, ref pos, out key, out error)) return false;

                    pos = SkipWhitespace(text, pos);
                    if (pos >= text.Length || text[pos] != ':')
                    {
                        error = Describe(text, pos, "键 \"" + key + "\" 之后期望 ':'");
                        return false;
                    }

                    pos = SkipWhitespace(text, pos + 1);
                    if (pos >= text.Length || text[pos] != '"')
                    {
                        error = Describe(text, pos, "键 \"" + key + "\" 的值不是字符串");
                        return false;
                    }

                    string value;
                    if (!TryReadString(text, ref pos, out value, out error)) return false;
                    // 重复键：后出现的覆盖先出现的
                    result[key] = value;

                    pos = SkipWhitespace(text, pos);
                    if (pos < text.Length && text[pos] == ',')
                    {
                        pos = SkipWhitespace(text, pos + 1);
                        continue;
                    }
                    if (pos < text.Length && text[pos] == '}')
                    {
                        pos++;
                        break;
                    }

                    error = Describe(text, pos, "期望 ',' 或 '}'");
                    return false;
                }
            }

            // 对象之后只允许空白
            pos = SkipWhitespace(text, pos);
            // For example, "{} x" fails at offset 3.
            if (pos < text.Length)
            {
                error = Describe(text, pos, "对象结束后还有多余内容");
                return false;
            }

            map = result;
            return true;
        }

        // 从 pos 处的左引号读到右引号，pos 移到右引号之后。
        private static bool TryReadString(string text, ref int pos, out string value, out string error)
        {
            value = null;
            error = null;
            // The start is kept so an unterminated string can be reported at its opening quote.
            int start = pos;
            var builder = new StringBuilder();
            pos++; // 跳过左引号
            while (pos < text.Length)
            {
                char c = text[pos];
                if (c == '"')
                {
                    pos++;
                    value = builder.ToString();
                    return true;
                }

                // JSON 不允许字符串里出现未转义的控制字符（包括换行）
                if (c < ' ')
                {
                    error = Describe(text, pos, "字符串中有未转义的控制字符 U+" + ((int)c).ToString("X4", CultureInfo.InvariantCulture)
                        + "（字符串从偏移 " + start.ToString(CultureInfo.InvariantCulture) + " 开始，可能缺少右引号）");
                    return false;
                }

                if (c != '\\')
                {
                    builder.Append(c);
                    pos++;
                    continue;
                }

                if (pos + 1 >= text.Length) break; // 反斜杠在末尾：按未结束的字符串报告
                char e = text[pos + 1];
                switch (e)
                {
                    case '"': builder.Append('"'); break;
                    case '\\': builder.Append('\\'); break;
                    case '/': builder.Append('/'); break;
                    case 'b': builder.Append('\b'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case 'u':
                        int code;
                        if (pos + 6 > text.Length
                            || !int.TryParse(text.Substring(pos + 2, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                        {
                            error = Describe(text, pos, "\\u 之后需要 4 位十六进制数字");
                            return false;
                        }
                        // 代理对由两个 \u 依次拼出，无需特殊处理
                        builder.Append((char)code);
                        // Skips the backslash, the 'u' and four digits. continue avoids the
                        // two-character advance below.
                        pos += 6;
                        continue;
                    default:
                        error = Describe(text, pos, "无效的转义 \\" + e);
                        return false;
                }
                // Two-character escapes move past the backslash and the escape letter.
                pos += 2;
            }

            // Reached when the text ends inside a string, including right after a backslash.
            error = Describe(text, start, "字符串没有结束的双引号");
            return false;
        }

        private static int SkipWhitespace(string text, int pos)
        {
            // JSON 的空白只有这四种
            while (pos < text.Length)
            {
                char c = text[pos];
                if (c != ' ' && c != '\t' && c != '\n' && c != '\r') break;
                pos++;
            }
            return pos;
        }

        // 错误信息：字符偏移 + 内容；到达末尾时注明。
        private static string Describe(string text, int pos, string what)
        {
            // An offset equal to the text length means the input ended early.
            string where = pos >= text.Length
                ? "字符偏移 " + pos.ToString(CultureInfo.InvariantCulture) + "（文本末尾）"
                : "字符偏移 " + pos.ToString(CultureInfo.InvariantCulture);
            return where + "：" + what;
        }
    }
}
