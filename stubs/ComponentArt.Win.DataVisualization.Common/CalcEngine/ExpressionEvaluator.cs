/*
 * Stands in for ComponentArt's calculation engine: evaluates an expression against a data context.
 * Numbers, 'text' or "text" literals, dotted property paths on the context (with [n] indexers),
 * + - * / with the usual precedence, unary minus and parentheses; + joins text when either side is
 * text.
 */
using System;
using System.Collections;
using System.Globalization;

namespace ComponentArt.Win.DataVisualization.CalcEngine
{
    public class ExpressionEvaluationContext
    {
        public ExpressionEvaluationContext(object dataContext)
        {
            DataContext = dataContext;
        }

        public object DataContext { get; private set; }
    }

    public class ExpressionEvaluator
    {
        private string text;
        private int pos;
        private ExpressionEvaluationContext context;

        public object Evaluate(string expression, ExpressionEvaluationContext evaluationContext)
        {
            text = expression ?? "";
            pos = 0;
            context = evaluationContext;
            object value = Sum();
            Skip();
            if (pos < text.Length)
                throw new FormatException("Unexpected '" + text[pos] + "' at " + pos);
            return value;
        }

        private void Skip()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        }

        private bool Take(char c)
        {
            Skip();
            if (pos < text.Length && text[pos] == c) { pos++; return true; }
            return false;
        }

        private object Sum()
        {
            object left = Product();
            while (true)
            {
                if (Take('+'))
                {
                    object right = Product();
                    left = (left is string || right is string) ? (object)(Convert.ToString(left, CultureInfo.InvariantCulture) + Convert.ToString(right, CultureInfo.InvariantCulture)) : Number(left) + Number(right);
                }
                else if (Take('-')) left = Number(left) - Number(Product());
                else return left;
            }
        }

        private object Product()
        {
            object left = Unary();
            while (true)
            {
                if (Take('*')) left = Number(left) * Number(Unary());
                else if (Take('/')) left = Number(left) / Number(Unary());
                else return left;
            }
        }

        private object Unary()
        {
            if (Take('-')) return -Number(Unary());
            if (Take('('))
            {
                object inner = Sum();
                if (!Take(')')) throw new FormatException("Missing ')' at " + pos);
                return inner;
            }
            Skip();
            if (pos >= text.Length) throw new FormatException("Unexpected end of expression");
            char c = text[pos];
            if (c == '\'' || c == '"')
            {
                int end = text.IndexOf(c, pos + 1);
                if (end < 0) throw new FormatException("Unterminated text at " + pos);
                string s = text.Substring(pos + 1, end - pos - 1);
                pos = end + 1;
                return s;
            }
            int start = pos;
            if (char.IsDigit(c) || c == '.')
            {
                while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
                return double.Parse(text.Substring(start, pos - start), CultureInfo.InvariantCulture);
            }
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '.' || text[pos] == '[' || text[pos] == ']')) pos++;
            if (pos == start) throw new FormatException("Unexpected '" + c + "' at " + pos);
            return Resolve(text.Substring(start, pos - start));
        }

        private object Resolve(string path)
        {
            object current = context == null ? null : context.DataContext;
            foreach (string part in path.Replace("[", ".[").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (current == null) throw new ArgumentException("'" + path + "' reaches a null value");
                if (part.StartsWith("["))
                {
                    int index = int.Parse(part.Trim('[', ']'), CultureInfo.InvariantCulture);
                    var list = current as IList;
                    if (list != null) { current = list[index]; continue; }
                    int i = 0;
                    object found = null;
                    foreach (object item in (IEnumerable)current) { if (i++ == index) { found = item; break; } }
                    current = found;
                    continue;
                }
                var property = current.GetType().GetProperty(part);
                if (property == null) throw new ArgumentException("No property '" + part + "' on " + current.GetType().Name);
                current = property.GetValue(current, null);
            }
            return current;
        }

        private static double Number(object value)
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
    }
}
