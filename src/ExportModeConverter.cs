/*
 * Maps the two export modes to Chinese display labels for a PropertyGrid and maps those labels
 * back to enum values. Any value or text missing from the shared table goes to the standard
 * EnumConverter behaviour.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using UserConfig = soldador.UserConfig;

/// <summary>
/// 导出模式转换器 - 用于PropertyGrid显示
/// </summary>
internal sealed class ExportModeConverter : EnumConverter
{
    public ExportModeConverter() : base(typeof(UserConfig.ExportMode))
    {
    }

    /// <summary>
    /// One table serves both directions. A mode added here becomes both displayable and parseable,
    /// while a mode left out shows under its enum name.
    /// </summary>
    private static readonly Dictionary<UserConfig.ExportMode, string> displayValues = new Dictionary<UserConfig.ExportMode, string>()
    {
        { UserConfig.ExportMode.LocalDirectory, "本地目录" },
        { UserConfig.ExportMode.CustomWorkspace, "工作目录" }
    };

    public override object ConvertTo(ITypeDescriptorContext context,
        System.Globalization.CultureInfo culture, object value, Type destinationType)
    {
        if (destinationType == typeof(string) && value is UserConfig.ExportMode enumValue)
        {
            if (displayValues.TryGetValue(enumValue, out string displayText))
            {
                return displayText;
            }
        }
        return base.ConvertTo(context, culture, value, destinationType);
    }

    public override object ConvertFrom(ITypeDescriptorContext context,
        System.Globalization.CultureInfo culture, object value)
    {
        if (value is string displayText)
        {
            // Reverse lookup is a linear, exact and case-sensitive text match. A non-matching
            // string, such as an enum member name, goes on to the base parser.
            foreach (var pair in displayValues)
            {
                if (pair.Value == displayText)
                {
                    return pair.Key;
                }
            }
        }
        return base.ConvertFrom(context, culture, value);
    }
}
