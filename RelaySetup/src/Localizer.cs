/*
 * Looks up UI strings from a JSON resource embedded in the assembly, which is parsed once through
 * the Lazy on first use. Translate maps the current UI language to a table code, tries that table
 * and then English, and returns the key itself when neither has a non-empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Shell;

static class Localizer
{
    static readonly Lazy<Dictionary<string, object>> Strings = new Lazy<Dictionary<string, object>>(Load);

    static Dictionary<string, object> Load()
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Relay.Strings"))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            var root = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            return (Dictionary<string, object>)root["strings"];
        }
    }

    internal static string Translate(string key)
    {
        var locale = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Only Chinese and Japanese get their own tables: any Chinese culture, zh-TW included,
        // maps to "zh-Hans", and French, for instance, maps to "en".
        locale = locale == "zh" ? "zh-Hans" : locale == "ja" ? "ja" : "en";
        foreach (var code in new[] { locale, "en" })
        {
            var entries = (Dictionary<string, object>)Strings.Value[code];
            object value;
            if (entries.TryGetValue(key, out value) && value is string && ((string)value).Length > 0)
                return (string)value;
        }
        return key;
    }
}
