/*
 * Recognises what a short selected text is and builds a Markdown summary for it. Detect trims the
 * text, rejects empty input or input longer than 512 characters, and then tries the detectors in a
 * fixed order: colour, JWT, 18-digit ID number, radix literal, cron, Unix timestamp, Luhn-valid
 * card number, Base64. The first non-null result wins. Each detector matches one of the
 * precompiled regexes and then parses or validates the match. A match returns a QuickToolResult
 * holding a title, a Markdown detail and an optional third value, which only the colour detector
 * fills, with its hex string.
 */
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Gardano.Tools;

/// <summary>划词浮窗附带的「小工具」结果：base64 解码 / JWT / 时间戳 / 身份证 / Luhn。</summary>
public static class QuickTools
{
    /// <summary>
    /// Accepts 3, 6 or 8 hex digits; with 8 digits, FromRgb converts only the first six and the
    /// full string is shown as the HEX value.
    /// </summary>
    static readonly Regex HexColor = new(@"^#(?<hex>[0-9a-fA-F]{3}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$",
        RegexOptions.Compiled);
    static readonly Regex RgbColor = new(
        @"^rgba?\(\s*(?<r>\d{1,3})\s*,\s*(?<g>\d{1,3})\s*,\s*(?<b>\d{1,3})(?:\s*,\s*(?<a>[\d.]+))?\s*\)$",
        RegexOptions.Compiled);
    /// <summary>
    /// The header and payload segments need at least 8 base64url characters each; the signature
    /// segment may be empty.
    /// </summary>
    static readonly Regex Jwt = new(@"^[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]*$", RegexOptions.Compiled);
    // 0x1F / 0b1010 / 0o17 / 1F（尾 h = 易语言 16 进制字面量；可带负号）
    static readonly Regex RadixLiteral = new(
        @"^(?<sign>-?)(?:(?<prefix>0[xX]|0[bB]|0[oO])(?<pdigits>[0-9a-fA-F_]+)|(?<sdigits>[0-9][0-9a-fA-F]*)h)$",
        RegexOptions.Compiled);
    static readonly Regex IdCard = new(@"^[0-9]{17}[0-9Xx]$", RegexOptions.Compiled);
    static readonly Regex Digits = new(@"^[0-9]+$", RegexOptions.Compiled);
    static readonly Regex Base64 = new(@"^[A-Za-z0-9+/]+={0,2}$", RegexOptions.Compiled);
    /// <summary>
    /// One weight per each of the first 17 digits; the weighted sum mod 11 picks one of the 11
    /// characters in IdCheckCodes.
    /// </summary>
    static readonly int[] IdWeights = { 7, 9, 10, 5, 8, 4, 2, 1, 6, 3, 7, 9, 10, 5, 8, 4, 2 };
    const string IdCheckCodes = "10X98765432";

    public static QuickToolResult? Detect(string text)
    {
        var t = text.Trim();
        if (t.Length is 0 or > 512) return null;
        // The order decides overlaps. An 18-digit string is claimed by IdCardNumber before
        // Timestamp or BankCard see it. A 13-digit string becomes a timestamp when its year is in
        // range and is only otherwise tried as a card number.
        return Color(t)
               ?? JwtToken(t)
               ?? IdCardNumber(t)
               ?? RadixNumber(t)
               ?? CronText(t)
               ?? Timestamp(t)
               ?? BankCard(t)
               ?? Base64Text(t);
    }

    static QuickToolResult? Color(string t)
    {
        var hexMatch = HexColor.Match(t);
        if (hexMatch.Success) return FromRgb(Expand(hexMatch.Groups["hex"].Value));
        var rgbMatch = RgbColor.Match(t);
        // The regex allows up to three digits, so values such as 300 match; the explicit <= 255
        // checks reject them.
        if (rgbMatch.Success
            && int.TryParse(rgbMatch.Groups["r"].Value, out var r) && r <= 255
            && int.TryParse(rgbMatch.Groups["g"].Value, out var g) && g <= 255
            && int.TryParse(rgbMatch.Groups["b"].Value, out var b) && b <= 255)
            return FromRgb($"#{r:X2}{g:X2}{b:X2}");
        return null;
    }

    /// <summary>
    /// Short form is doubled per digit: "abc" becomes "#aabbcc".
    /// </summary>
    static string Expand(string hex) => hex.Length == 3
        ? $"#{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}"
        : "#" + hex;

    /// <summary>
    /// Expects "#" followed by at least six hex digits, which both Expand and the rgb() branch
    /// guarantee.
    /// </summary>
    static QuickToolResult FromRgb(string hex)
    {
        int r = Convert.ToInt32(hex.Substring(1, 2), 16);
        int g = Convert.ToInt32(hex.Substring(3, 2), 16);
        int b = Convert.ToInt32(hex.Substring(5, 2), 16);
        var (h, s, l) = ToHsl(r, g, b);
        string detail = $"**颜色**\n\n- HEX `{hex}`\n- RGB `rgb({r}, {g}, {b})`\n- HSL `hsl({h}, {s}%, {l}%)`";
        return new QuickToolResult("颜色", detail, hex);
    }

    /// <summary>
    /// Standard RGB-to-HSL conversion: rgb(255,0,0) gives mx=1, mn=0, l=0.5, s=1/(1+0)=1 and h=0,
    /// which rounds to (0, 100, 50).
    /// </summary>
    static (int H, int S, int L) ToHsl(int r, int g, int b)
    {
        double rd = r / 255.0, gd = g / 255.0, bd = b / 255.0;
        double mx = Math.Max(rd, Math.Max(gd, bd)), mn = Math.Min(rd, Math.Min(gd, bd));
        double l = (mx + mn) / 2, h = 0, s = 0;
        // Grey values (mx == mn) keep hue and saturation at 0.
        if (mx != mn)
        {
            double d = mx - mn;
            s = l > 0.5 ? d / (2 - mx - mn) : d / (mx + mn);
            // When red is the maximum and green < blue, the hue would be negative, so 6 is added
            // to wrap it into 0–360 after the ×60.
            h = mx == rd ? (gd - bd) / d + (gd < bd ? 6 : 0)
                : mx == gd ? (bd - rd) / d + 2 : (rd - gd) / d + 4;
            h *= 60;
        }
        return ((int)Math.Round(h), (int)Math.Round(s * 100), (int)Math.Round(l * 100));
    }

    static QuickToolResult? JwtToken(string t)
    {
        if (!Jwt.IsMatch(t)) return null;
        var parts = t.Split('.');
        var header = DecodeBase64Url(parts[0]);
        var payload = DecodeBase64Url(parts[1]);
        // The result is dropped only when neither segment decodes; the signature segment is never
        // decoded.
        if (header is null && payload is null) return null;
        var sb = new StringBuilder("**JWT**\n");
        if (header is not null) sb.Append("\nHeader:\n").Append(JsonBlock(header));
        if (payload is not null) sb.Append("\nPayload:\n").Append(JsonBlock(payload));
        return new QuickToolResult("JWT", sb.ToString(), null);
    }

    static QuickToolResult? IdCardNumber(string t)
    {
        if (!IdCard.IsMatch(t)) return null;
        int sum = 0;
        for (int i = 0; i < 17; i++) sum += (t[i] - '0') * IdWeights[i];
        // A mismatch still returns a result rather than null, so later detectors never see an
        // 18-digit string with a bad check character.
        char expect = IdCheckCodes[sum % 11];
        if (char.ToUpperInvariant(t[17]) != expect)
            return new QuickToolResult("身份证", "**18 位号码**：校验位不匹配，很可能不是有效身份证号。", null);
        // The eight digits from index 6 are shown as a date without checking that they form a
        // valid calendar date.
        var birth = t.Substring(6, 8);
        // An odd digit at index 16 gives 男, an even one gives 女.
        string gender = (t[16] - '0') % 2 == 1 ? "男" : "女";
        string detail = $"**身份证号（校验通过）**\n\n"
                        + $"- 出生日期 `{birth[..4]}-{birth[4..6]}-{birth[6..]}`\n- 性别 {gender}";
        return new QuickToolResult("身份证", detail, null);
    }

    static QuickToolResult? BankCard(string t)
    {
        if (!Digits.IsMatch(t) || t.Length is < 13 or > 19) return null;
        int sum = 0;
        bool dbl = false;
        // Luhn check from the rightmost digit, doubling every second digit. For 4111111111111111
        // the eight undoubled 1s give 8, the seven doubled 1s give 14 and the doubled 4 gives 8,
        // so the total is 30 and the number passes.
        for (int i = t.Length - 1; i >= 0; i--)
        {
            int d = t[i] - '0';
            if (dbl) { d *= 2; if (d > 9) d -= 9; }
            sum += d;
            dbl = !dbl;
        }
        if (sum % 10 != 0) return null;
        return new QuickToolResult("银行卡", $"**银行卡号**：Luhn 校验通过（`{t}`）", null);
    }

    static QuickToolResult? RadixNumber(string t)
    {
        var m = RadixLiteral.Match(t);
        if (!m.Success) return null;
        string prefix = m.Groups["prefix"].Value;
        // Underscore separators can only occur in the prefixed form and are removed before
        // parsing.
        string raw = (prefix.Length > 0 ? m.Groups["pdigits"].Value : m.Groups["sdigits"].Value).Replace("_", "");
        // The trailing-h form has no prefix and is always read as hex.
        int radix = prefix.Length == 0 ? 16 : char.ToLowerInvariant(prefix[1]) switch
        {
            'b' => 2,
            'o' => 8,
            'x' => 16,
            _ => 0
        };
        // More than 64 digits (after underscores are removed) is rejected.
        if (radix == 0 || raw.Length is 0 or > 64) return null;
        if (ParseRadix(raw, radix) is not { } parsed) return null;
        // The sign is applied after parsing. "-0x0" stays zero, so it is not treated as negative.
        if (m.Groups["sign"].Value == "-") parsed = -parsed;
        bool neg = parsed.Sign < 0;
        string sign = neg ? "-" : "";
        (string Label, string Text)[] rows =
        [
            ("二进制", sign + "0b" + ToBase(parsed, 2)),
            ("八进制", sign + "0o" + ToBase(parsed, 8)),
            ("十进制", parsed.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("十六进制", sign + "0x" + ToBase(parsed, 16)),
        ];
        var sb = new StringBuilder("**进制转换**\n\n```\n");
        foreach (var (label, text) in rows)
            sb.Append(label).Append(label.Length == 3 ? "   " : " ").Append(text).Append('\n');
        sb.Append("```\n\n");
        sb.Append($"- 输入按 **{radix} 进制** 解析\n");
        if (neg)
        {
            sb.Append("- 负数按「符号 + 绝对值」显示\n");
        }
        else
        {
            // Example: 255 gives 8 bits, and (8+7)/8 gives 1 byte.
            int bits = BitLength(parsed);
            sb.Append($"- 位宽：{bits} 位（{(bits + 7) / 8} 字节）\n");
            // Only printable ASCII values 32–126 are shown as a character.
            if (parsed >= 32 && parsed <= 126)
                sb.Append($"- 字符：`{(char)(int)parsed}`\n");
        }
        return new QuickToolResult("进制转换", sb.ToString().TrimEnd(), null);
    }

    static BigInteger? ParseRadix(string digits, int radix)
    {
        BigInteger value = 0;
        foreach (char c in digits)
        {
            int d = c is >= '0' and <= '9' ? c - '0'
                : char.ToLowerInvariant(c) is >= 'a' and <= 'f' ? char.ToLowerInvariant(c) - 'a' + 10
                : -1;
            // A digit beyond the radix, such as 9 in "0o19", rejects the whole input.
            if (d < 0 || d >= radix) return null;
            value = value * radix + d;
        }
        return value;
    }

    static string ToBase(BigInteger v, int radix)
    {
        // Works on the absolute value; callers prepend the sign themselves.
        if (v.Sign < 0) v = -v;
        if (v.IsZero) return "0";
        var sb = new StringBuilder();
        while (!v.IsZero)
        {
            sb.Insert(0, "0123456789ABCDEF"[(int)(v % radix)]);
            v /= radix;
        }
        string result = sb.ToString();
        // Only binary and hex output longer than four digits is grouped.
        if (radix is not (2 or 16) || result.Length <= 4) return result;
        var grouped = new StringBuilder();
        int mod = result.Length % 4;
        for (int i = 0; i < result.Length; i++)
        {
            // Groups of four are counted from the right. For "101101", mod is 2, so an underscore
            // goes before index 2, giving "10_1101".
            if (i > 0 && (i - mod) % 4 == 0) grouped.Append('_');
            grouped.Append(result[i]);
        }
        return grouped.ToString();
    }

    static int BitLength(BigInteger v)
    {
        int bits = 0;
        for (; v > 0; v >>= 1) bits++;
        // Zero still reports a width of 1 bit.
        return Math.Max(bits, 1);
    }

    static QuickToolResult? CronText(string t)
    {
        var text = CronExpression.Describe(t);
        return text is null ? null : new QuickToolResult("cron 表达式", text, null);
    }

    static QuickToolResult? Timestamp(string t)
    {
        if (!Digits.IsMatch(t) || t.Length is not (10 or 13)) return null;
        // Ten digits are read as seconds and thirteen as milliseconds.
        long ms = t.Length == 13 ? long.Parse(t) : long.Parse(t) * 1000;
        DateTimeOffset dt;
        try { dt = DateTimeOffset.FromUnixTimeMilliseconds(ms); }
        catch { return null; }
        int year = dt.Year;
        // The 2001–2035 window keeps ordinary 10- or 13-digit numbers from being shown as dates.
        if (year is < 2001 or > 2035) return null;
        string detail = $"**Unix 时间戳**\n\n"
                        + $"- 本地 `{dt.ToLocalTime():yyyy-MM-dd HH:mm:ss}`\n"
                        + $"- UTC `{dt.UtcDateTime:yyyy-MM-dd HH:mm:ss}`";
        return new QuickToolResult("时间戳", detail, null);
    }

    static QuickToolResult? Base64Text(string t)
    {
        if (t.Length < 8 || !Base64.IsMatch(t)) return null;
        // All-digit strings are left alone, even though they are valid Base64.
        if (!t.Any(c => !char.IsDigit(c)))
            return null;
        if (LooksLikeWord(t)) return null;
        string? decoded = DecodeBase64(t);
        return decoded is null ? null : new QuickToolResult("Base64", $"**Base64 解码**\n\n```\n{decoded}\n```", null);
    }

    // 解出来也是一个词的形状就是词，不是 base64：纯字母小写（identifier / gateway）
    // 或首字母大写小写混合（Windows / Hyperv）。另一半随机串 "xsqoptjfimliezhnzir" 一样会被
    // 强制带 padding 解成乱码，靠解码结果过滤不掉，只能在入口就拦住。
    static readonly Regex WordShape = new(@"^[A-Z][a-z]+$", RegexOptions.Compiled);

    static bool LooksLikeWord(string t) =>
        !t.Any(char.IsDigit) && !t.Contains('+') && !t.Contains('/') && !t.Contains('=')
            && (WordShape.IsMatch(t) || t.All(char.IsLower));

    static readonly UTF8Encoding StrictUtf8 = new(false, true);

    static string? DecodeBase64(string s)
    {
        try
        {
            // Padding is added back to a multiple of four so unpadded input still decodes.
            var bytes = Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '='));
            // The UTF-8 instance throws on invalid bytes, which the catch turns into null.
            string text = StrictUtf8.GetString(bytes);
            if (text.Length == 0) return null;
            // At least 90% of the characters must be printable: non-control ASCII, or non-ASCII
            // letters and whitespace. A 10-character result needs 9 of them.
            int printable = text.Count(ch => ch < 128 ? !char.IsControl(ch) : char.IsLetter(ch) || char.IsWhiteSpace(ch));
            return printable >= text.Length * 0.9 ? text : null;
        }
        catch { return null; }
    }

    static string? DecodeBase64Url(string s)
    {
        try
        {
            var base64 = s.Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight((base64.Length + 3) / 4 * 4, '=');
            // Plain UTF8 replaces invalid bytes instead of throwing, so only a Base64 format error
            // yields null here.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
        catch { return null; }
    }

    static string JsonBlock(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return "```json\n" + JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true })
                   + "\n```\n";
        }
        catch { return "```\n" + json + "\n```\n"; }
    }
}
