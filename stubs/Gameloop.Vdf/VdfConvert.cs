// Gameloop.Vdf 与 Gameloop.Vdf.JsonConverter 的小型替代品：本机的包源不提供这两个包。
using System;
using System.Collections.Generic;
using System.Text;
using Gameloop.Vdf.Linq;

namespace Gameloop.Vdf
{
    public static class VdfConvert
    {
        // 解析 VDF 文本：根键后跟一个花括号块；键和值为带 \" 与 \\ 转义的双引号字符串；任意空白分隔
        public static VProperty Deserialize(string text)
        {
            int pos = 0;
            return ReadProperty(text, ref pos);
        }

        private static VProperty ReadProperty(string text, ref int pos)
        {
            string key = ReadString(text, ref pos);
            SkipWhitespace(text, ref pos);
            if (pos < text.Length && text[pos] == '{')
            {
                pos++;
                var children = new List<VProperty>();
                SkipWhitespace(text, ref pos);
                while (pos < text.Length && text[pos] != '}')
                {
                    children.Add(ReadProperty(text, ref pos));
                    SkipWhitespace(text, ref pos);
                }
                Expect(text, pos, '}');
                pos++;
                return new VProperty(key, children);
            }
            return new VProperty(key, ReadString(text, ref pos));
        }

        /// <summary>
        /// Only double-quoted strings are read, so an unquoted token or a // comment throws
        /// FormatException here, whereas Gameloop.Vdf accepts both.
        /// </summary>
        private static string ReadString(string text, ref int pos)
        {
            SkipWhitespace(text, ref pos);
            Expect(text, pos, '"');
            pos++;
            var sb = new StringBuilder();
            while (pos < text.Length && text[pos] != '"')
            {
                if (text[pos] == '\\' && pos + 1 < text.Length && (text[pos + 1] == '"' || text[pos + 1] == '\\'))
                {
                    pos++;
                }
                sb.Append(text[pos]);
                pos++;
            }
            Expect(text, pos, '"');
            pos++;
            return sb.ToString();
        }

        private static void SkipWhitespace(string text, ref int pos)
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
            {
                pos++;
            }
        }

        private static void Expect(string text, int pos, char expected)
        {
            if (pos >= text.Length || text[pos] != expected)
            {
                throw new FormatException($"VDF 格式错误：位置 {pos} 处应为 '{expected}'");
            }
        }
    }
}
