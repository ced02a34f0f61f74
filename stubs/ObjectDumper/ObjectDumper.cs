// Stand-in for ObjectDumper.NET (the package is not served here): writes an object and its public
// properties, nested objects and lists included, as C# initializer text.
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

public enum DumpStyle
{
    CSharp
}

public static class ObjectDumper
{
    private const int MaxDepth = 8;

    /// <summary>
    /// dumpStyle is ignored, and the output has neither the leading "var name =" nor the closing
    /// ";" that ObjectDumper.NET's CSharp style writes around the top object.
    /// </summary>
    public static string Dump(object element, DumpStyle dumpStyle)
    {
        var builder = new StringBuilder();
        Write(builder, element, 0);
        return builder.ToString();
    }

    private static void Write(StringBuilder builder, object value, int depth)
    {
        switch (value)
        {
            case null:
                builder.Append("null");
                return;
            case string text:
                builder.Append('"').Append(text.Replace("\"", "\\\"")).Append('"');
                return;
            case bool flag:
                builder.Append(flag ? "true" : "false");
                return;
            case System.Enum:
                builder.Append(value.GetType().Name).Append('.').Append(value);
                return;
            case System.IFormattable formattable when value.GetType().IsPrimitive || value is decimal or System.DateTime:
                builder.Append(formattable.ToString(null, CultureInfo.InvariantCulture));
                return;
        }

        var indent = new string(' ', (depth + 1) * 2);
        if (depth >= MaxDepth)
        {
            builder.Append("/* ").Append(value.GetType().Name).Append(" */");
            return;
        }

        if (value is IEnumerable items)
        {
            // Type.Name gives generic types as, for example, List`1, where ObjectDumper.NET writes
            // the type arguments in C# form.
            builder.Append("new ").Append(value.GetType().Name).AppendLine().Append(new string(' ', depth * 2)).AppendLine("{");
            foreach (var item in items)
            {
                builder.Append(indent);
                Write(builder, item, depth + 1);
                builder.AppendLine(",");
            }

            builder.Append(new string(' ', depth * 2)).Append('}');
            return;
        }

        builder.Append("new ").Append(value.GetType().Name).AppendLine().Append(new string(' ', depth * 2)).AppendLine("{");
        foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     .Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
        {
            builder.Append(indent).Append(property.Name).Append(" = ");
            object propertyValue;
            try
            {
                propertyValue = property.GetValue(value);
            }
            catch (System.Exception e)
            {
                propertyValue = $"<{e.GetBaseException().GetType().Name}>";
            }

            Write(builder, propertyValue, depth + 1);
            builder.AppendLine(",");
        }

        builder.Append(new string(' ', depth * 2)).Append('}');
    }
}
