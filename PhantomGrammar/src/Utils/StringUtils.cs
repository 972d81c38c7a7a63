using System.Collections.Generic;
using System.IO;
using PhantomGrammar.GrammarCore;

namespace PhantomGrammar.Utils
{
    public static class StringUtils
    {
        /// <summary>
        /// Splits text at the separator, but not inside quotes or brackets. The parts are trimmed; empty parts are kept.
        /// </summary>
        public static IEnumerable<string> Split(string text, char separator)
        {
            List<string> parts = new List<string>();
            bool inQuotes = false;
            int depth = 0;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (!inQuotes && (c == '(' || c == '['))
                {
                    depth++;
                }
                else if (!inQuotes && (c == ')' || c == ']'))
                {
                    depth--;
                }
                else if (!inQuotes && depth == 0 && c == separator)
                {
                    parts.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start).Trim());
            return parts;
        }

        /// <summary>
        /// The full path of a path given relative to a directory. The callers end the directory with "\\".
        /// </summary>
        public static string ResolveRelativePath(string path, string context)
        {
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(path))
            {
                return path;
            }
            return Path.GetFullPath(Path.Combine(ContextDirectory(context), path));
        }

        /// <summary>
        /// The path of a file relative to a directory. The callers end the directory with "\\".
        /// </summary>
        public static string GetRelativePath(string path, string context)
        {
            return Path.GetRelativePath(Path.GetFullPath(ContextDirectory(context)), path);
        }

        private static string ContextDirectory(string context)
        {
            context = context.TrimEnd('\\').Replace('\\', Path.DirectorySeparatorChar);
            return context == "" ? "." : context;
        }

        /// <summary>
        /// The string expression in reverse order.
        /// </summary>
        public static Expression Reverse(Expression expression)
        {
            if (expression.Type == ExpressionType.String)
            {
                expression.Symbols.Reverse();
                expression.SetIndices();
            }
            return expression;
        }

        /// <summary>
        /// A string expression holding only the symbols whose label is one of the string parameters.
        /// </summary>
        public static Expression Filter(Expression expression, List<object> parameters)
        {
            Expression result = new Expression(expression.Context, ExpressionType.String);
            for (int i = 0; i < expression.Symbols.Count; i++)
            {
                if (parameters.Contains(expression.Symbols[i].Label))
                {
                    expression.Symbols[i].Clone(result);
                }
            }
            return result;
        }
    }
}
