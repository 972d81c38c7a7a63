// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using System.Globalization;
using System.Text;
using Microsoft.Xna.Framework;

namespace Phantom.Utils
{
    /// <summary>
    /// Phantom component notation: the text form of the values in grammar and generation-system files.
    /// 12 (int), 0.5f or 0.5 (float), true, "text", #RRGGBB (or #RRGGBBAA), [1f,2f] (Vector2), null and keywords.
    /// </summary>
    public static class PhantomComponentNotation
    {
        private static readonly string[] keywords = { "mapWidth", "mapHeight", "symbolCount" };

        /// <summary>
        /// Reads a value; returns null for null and for anything that is not a value (identifiers, dice, references).
        /// </summary>
        public static object StringToValue(string s)
        {
            if (s == null)
                return null;
            s = s.Trim();
            if (s.Length == 0 || s == "null")
                return null;

            if (s == "true")
                return true;
            if (s == "false")
                return false;

            if (Array.IndexOf(keywords, s) >= 0)
                return new PCNKeyword(s);

            if (s[0] == '"')
                return ReadString(s);

            if (s[0] == '#')
                return ReadColor(s);

            if (s[0] == '[' && s[s.Length - 1] == ']')
            {
                string[] parts = s.Substring(1, s.Length - 2).Split(',');
                if (parts.Length != 2)
                    return null;
                object x = ReadNumber(parts[0].Trim());
                object y = ReadNumber(parts[1].Trim());
                if (x == null || y == null)
                    return null;
                return new Vector2(Convert.ToSingle(x), Convert.ToSingle(y));
            }

            return ReadNumber(s);
        }

        /// <summary>
        /// Writes a value so that StringToValue reads it back.
        /// </summary>
        public static string ValueToString(object value)
        {
            if (value == null)
                return "null";
            if (value is bool)
                return (bool)value ? "true" : "false";
            if (value is int)
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (value is float)
                return FloatToString((float)value);
            if (value is string)
                return "\"" + ((string)value).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (value is Vector2)
            {
                Vector2 v = (Vector2)value;
                return "[" + FloatToString(v.X) + "," + FloatToString(v.Y) + "]";
            }
            if (value is Color)
            {
                Color c = (Color)value;
                string hex = "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
                if (c.A != 255)
                    hex += c.A.ToString("X2");
                return hex;
            }
            if (value is PCNKeyword)
                return ((PCNKeyword)value).Value;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads s into value if it holds a T (an int is accepted for a float); otherwise leaves value alone.
        /// </summary>
        public static bool TryParse<T>(string s, ref T value)
        {
            object result = StringToValue(s);
            if (result is int && typeof(T) == typeof(float))
                result = (float)(int)result;
            if (result is T)
            {
                value = (T)result;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies op to current and operand: arithmetic on ints and floats (an int stays an int only with an int), Plus joins strings.
        /// </summary>
        public static object TransformValue(object current, object operand, PCNOperator op)
        {
            if (op == PCNOperator.Set)
                return operand;

            if (current is int && operand is int)
            {
                int a = (int)current;
                int b = (int)operand;
                switch (op)
                {
                    case PCNOperator.Plus: return a + b;
                    case PCNOperator.Minus: return a - b;
                    case PCNOperator.Multiply: return a * b;
                    case PCNOperator.Divide: return a / b;
                }
            }

            if ((current is int || current is float) && (operand is int || operand is float))
            {
                float a = Convert.ToSingle(current);
                float b = Convert.ToSingle(operand);
                switch (op)
                {
                    case PCNOperator.Plus: return a + b;
                    case PCNOperator.Minus: return a - b;
                    case PCNOperator.Multiply: return a * b;
                    case PCNOperator.Divide: return a / b;
                }
            }

            if (op == PCNOperator.Plus && current is string)
                return (string)current + (operand is string ? (string)operand : ValueToString(operand));

            return current;
        }

        private static string FloatToString(float f)
        {
            return f.ToString("R", CultureInfo.InvariantCulture) + "f";
        }

        // An int (digits only) or a float (a number, with or without a trailing f); null otherwise.
        private static object ReadNumber(string s)
        {
            if (s.Length == 0)
                return null;

            int i;
            if (int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i))
                return i;

            bool suffix = s[s.Length - 1] == 'f' || s[s.Length - 1] == 'F';
            if (suffix)
                s = s.Substring(0, s.Length - 1);
            else if (!char.IsDigit(s[0]) && s[0] != '.' && s[0] != '-' && s[0] != '+')
                return null;

            float f;
            if (s.Length > 0 && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                return f;
            return null;
        }

        // A quoted string; \" and \\ stand for " and \. An unescaped quote inside (e.g. "a"+"b") is not a single value.
        private static object ReadString(string s)
        {
            if (s.Length < 2 || s[s.Length - 1] != '"')
                return null;
            StringBuilder result = new StringBuilder();
            for (int i = 1; i < s.Length - 1; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length - 1 && (s[i + 1] == '"' || s[i + 1] == '\\'))
                {
                    i++;
                    c = s[i];
                }
                else if (c == '"')
                    return null;
                result.Append(c);
            }
            return result.ToString();
        }

        private static object ReadColor(string s)
        {
            if (s.Length != 7 && s.Length != 9)
                return null;
            uint hex;
            if (!uint.TryParse(s.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out hex))
                return null;
            if (s.Length == 7)
                return new Color((int)(hex >> 16) & 255, (int)(hex >> 8) & 255, (int)hex & 255);
            return new Color((int)(hex >> 24) & 255, (int)(hex >> 16) & 255, (int)(hex >> 8) & 255, (int)hex & 255);
        }
    }
}
