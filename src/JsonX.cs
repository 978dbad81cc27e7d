/*
 * Extension methods on System.Text.Json elements that test an element's value kind and read
 * loosely typed values. Each converter checks the kind first and falls back to an empty string, an
 * empty collection or zero when the kind doesn't fit, so callers can read optional fields without
 * checking kinds themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Flex;

// Helpers around System.Text.Json for reading loosely typed values
internal static class JsonX
{
    public static bool IsUndefined(this JsonElement e) { return e.ValueKind == JsonValueKind.Undefined; }
    public static bool IsNull(this JsonElement e) { return e.ValueKind == JsonValueKind.Null; }
    public static bool IsString(this JsonElement e) { return e.ValueKind == JsonValueKind.String; }
    public static bool IsNumber(this JsonElement e) { return e.ValueKind == JsonValueKind.Number; }
    /// <summary>
    /// JSON has no single boolean kind, so both True and False count.
    /// </summary>
    public static bool IsBool(this JsonElement e) { return e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False; }
    public static bool IsObject(this JsonElement e) { return e.ValueKind == JsonValueKind.Object; }
    public static bool IsArray(this JsonElement e) { return e.ValueKind == JsonValueKind.Array; }

    public static string AsString(this JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.String) return e.GetString();
        // A number comes back as its raw text, so 1.50 stays "1.50" instead of being reformatted;
        // null and any other kind give "".
        if (e.ValueKind == JsonValueKind.Number) return e.GetRawText();
        return "";
    }

    public static Dictionary<string, JsonElement> AsObject(this JsonElement e)
    {
        var d = new Dictionary<string, JsonElement>();
        if (e.ValueKind != JsonValueKind.Object) return d;
        // When a property name repeats, the later value overwrites the earlier, so {"a":1,"a":2}
        // gives a→2.
        foreach (var p in e.EnumerateObject()) d[p.Name] = p.Value;
        return d;
    }

    public static List<JsonElement> AsArray(this JsonElement e)
    {
        var l = new List<JsonElement>();
        if (e.ValueKind != JsonValueKind.Array) return l;
        foreach (var v in e.EnumerateArray()) l.Add(v);
        return l;
    }

    // Accepts numbers given either as JSON numbers or as numeric strings
    public static long GetLong(this JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.String)
        {
            // NumberStyles.Any with the invariant culture accepts thousands separators, so " 1,000
            // " gives 1000. A failed parse returns 0, which callers can't tell from a real 0.
            if (!long.TryParse(e.GetString().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out long lv)) return 0;
            return lv;
        }
        // A number with a fraction or outside the long range gives 0, as an unparsable string does.
        if (e.ValueKind == JsonValueKind.Number) return e.TryGetInt64(out long nv) ? nv : 0;
        return 0;
    }

    public static double GetNum(this JsonElement e)
    {
        // Numeric strings are parsed with the invariant culture, so "1.5" reads as 1.5 whatever
        // the machine's locale.
        if (e.ValueKind == JsonValueKind.Number) return e.GetDouble();
        if (e.ValueKind == JsonValueKind.String)
        {
            if (!double.TryParse(e.GetString().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double dv)) return 0;
            return dv;
        }
        return 0;
    }

    // A missing document yields an undefined element
    public static JsonElement RootOf(this JsonDocument d) { return d == null ? default : d.RootElement; }
}
