using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace DA.WPF;

/// <summary>
/// Shows an enum member as the text of its [Description], or its name when it has none.
/// </summary>
public class EnumDescriptionTypeConverter : EnumConverter
{
    public EnumDescriptionTypeConverter(Type type) : base(type) { }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
        if (destinationType == typeof(string) && value is Enum
            && value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>() is { } description)
            return description.Description;
        return base.ConvertTo(context, culture, value, destinationType);
    }
}
