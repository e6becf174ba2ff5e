using System;
using System.Collections.Generic;
using System.Text;

namespace Binder.Pdf;

/// <summary>
/// 2D affine transform as PDF writes it: a row vector times this matrix. C is the shear term.
/// Then() gives this transform followed by the other one, the way PDF concatenates a cm onto the current matrix.
/// </summary>
internal readonly record struct Mx(double A, double B, double C, double D, double E, double F)
{
    public static readonly Mx Identity = new(1, 0, 0, 1, 0, 0);

    /// <summary>
    /// Row-vector convention: p·this·o. So a.Then(b) applies a first, then b.
    /// </summary>
    public Mx Then(Mx o) => new(
        A * o.A + B * o.C, A * o.B + B * o.D,
        C * o.A + D * o.C, C * o.B + D * o.D,
        E * o.A + F * o.C + o.E, E * o.B + F * o.D + o.F);

    /// <summary>
    /// How big a square of unit space comes out, scale only, dropping rotation and shear.
    /// The length of (A,B) is the horizontal side and that of (C,D) the vertical, so for a picture this
    /// is its slot on the page in points, which the resolution check divides the pixels by.
    /// </summary>
    public (double W, double H) UnitSize => (Math.Sqrt(A * A + B * B), Math.Sqrt(C * C + D * D));

    // Where a point lands under this transform.
    public (double X, double Y) Apply(double x, double y) => (A * x + C * y + E, B * x + D * y + F);

    // The 6 numbers as written in a PDF.
    public string Text => $"{Q.Num(A)} {Q.Num(B)} {Q.Num(C)} {Q.Num(D)} {Q.Num(E)} {Q.Num(F)}";
}

/// <summary>What one content stream draws, for the compression passes.</summary>
internal sealed class ContentUse
{
    public readonly HashSet<string> XObjects = [];
    public readonly HashSet<string> Fonts = [];
    public readonly List<(string Name, Mx Ctm)> Draws = [];               // in the order drawn
    /// <summary>
    /// Set to false on an unbalanced string or an inline image with no end. The draw list may then
    /// be partial.
    /// </summary>
    public bool Clean = true;   // the caller trusts an absence of draws only while this is true
}

/// <summary>
/// Reads the operators of a content stream that decide what it draws: which XObjects and fonts it names,
/// and under which matrix each XObject is drawn.
/// </summary>
internal static class Content
{
    private static bool White(byte c) => c is 0 or 9 or 10 or 12 or 13 or 32;
    private static bool Delim(byte c)
        => c is (byte)'[' or (byte)']' or (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    public static ContentUse Scan(byte[] data)
    {
        var r = new ContentUse();
        var nums = new List<double>(8);
        var gs = new Stack<Mx>();
        Mx cur = Mx.Identity;
        // The last name operand seen. It is cleared after every operator so Do and Tf only see
        // their own operand.
        string name = "";
        int i = 0, n = data.Length;
        while (i < n)
        {
            byte c = data[i];
            if (White(c))
            {
                i++;
                continue;
            }
          
            if (c == '%')
            {
                while (i < n && data[i] is not (10 or 13))
                    i++;
                continue;
            }
            if (c == '(')
            {
                int depth = 1;
                // A backslash skips the next byte, so escaped parentheses do not change the depth.
                for (i++; i < n && depth > 0; i++)
                    if (data[i] == '\\')
                        i++;
                    else if (data[i] == '(')
                        depth++;
                    else if (data[i] == ')')
                        depth--;
                if (depth > 0)   // unbalanced, so where the string ends can't be told
                    r.Clean = false;
                continue;
            }
            if (c == '<')
            {
                // The << of a dictionary is skipped on its own. Otherwise the single < branch
                // would treat the dictionary as a hex string.
                if (i + 1 < n && data[i + 1] == '<')      // a dictionary opens: step over the brackets, its contents are read as tokens
                {
                    i += 2;
                    continue;
                }
                // A hex string with no closing > runs to the end of the data.
                while (i < n && data[i] != '>')
                    i++;
                i++;
                continue;
            }
            if (c == '>')
            {
                i += i + 1 < n && data[i + 1] == '>' ? 2 : 1;
                continue;
            }
            if (c is (byte)']' or (byte)'[' or (byte)'}' or (byte)'{' or (byte)')')
            {
                i++;
                continue;
            }
            if (c == '/')
            {
                int st = ++i;   // #xx escapes are decoded by NameText
                while (i < n && !White(data[i]) && !Delim(data[i]))
                    i++;
                name = "/" + NameText(data, st, i - st);
                continue;
            }
            int tok = i;
            while (i < n && !White(data[i]) && !Delim(data[i]))
                i++;
            if (i == tok)     // stray delimiter: step over it
            {
                i++;
                continue;
            }
            // A token counts as a number only if it starts like one and parses with invariant
            // culture. Other tokens are treated as operators.
            if (c is (>= (byte)'0' and <= (byte)'9') or (byte)'+' or (byte)'-' or (byte)'.'
                && double.TryParse(Encoding.ASCII.GetString(data, tok, i - tok),System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
                nums.Add(v); // only keep numbers for instructions
            else
            {
                // we only look at the instructions we need to, q, Q, cm, Do, Tf and BI
                int len = i - tok;
                if (len == 1 && c == 'q')
                    gs.Push(cur);
                else if (len == 1 && c == 'Q')
                {
                    if (gs.Count > 0)
                        cur = gs.Pop();
                }
                else if (len == 2 && c is (byte)'c' && data[tok + 1] == 'm')
                {
                    if (nums.Count >= 6)
                    {
                        // cm uses the last six operands, even when more numbers came before it.
                        int k = nums.Count - 6;
                        // The new cm is put in front of the current matrix, which matches PDF's
                        // concatenation order.
                        cur = new Mx(nums[k], nums[k + 1], nums[k + 2], nums[k + 3], nums[k + 4], nums[k + 5]).Then(cur);
                    }
                }
                else if (len == 2 && c is (byte)'D' && data[tok + 1] == 'o')
                {
                    if (name.Length > 1)
                    {
                        r.XObjects.Add(name);
                        // Draw records stop at 20000. Later draws still add their names to
                        // XObjects.
                        if (r.Draws.Count < 20000)
                            r.Draws.Add((name, cur));
                    }
                }
                else if (len == 2 && c is (byte)'T' && data[tok + 1] == 'f')
                {
                    if (name.Length > 1)
                        r.Fonts.Add(name);
                }
                else if (len == 2 && c is (byte)'B' && data[tok + 1] == 'I')
                {
                    // inline images are binary inside the stream, so we skip to the ID keyword and then past the EI keyword.
                    // If no EI is found we stop reading and mark the stream unclean, as an image we did not understand can never allow pruning.
                    int id = Find(data, i, (byte)'I', (byte)'D');
                    // ID and EI must be whole tokens, so bytes inside the image data that only
                    // look like the keywords are less likely to match.
                    int ei = id < 0 ? -1 : Find(data, id + 2, (byte)'E', (byte)'I');
                    if (ei < 0)
                    {
                        r.Clean = false;
                        break;
                    }
                    i = ei + 2;
                }
                nums.Clear();
                name = "";
            }
        }
        return r;
    }

    private static int Find(byte[] d, int from, byte a, byte b)
    {
        // Starting at 1 or higher keeps the d[i-1] look-back inside the array.
        for (int i = Math.Max(1, from); i + 1 < d.Length; i++)
            if (d[i] == a && d[i + 1] == b && White(d[i - 1]))
                if (i + 2 >= d.Length || White(d[i + 2]) || Delim(d[i + 2]))
                    return i;
        return -1;
    }

    private static string NameText(byte[] d, int start, int len)
    {
        var sb = new StringBuilder(len);
        for (int i = start; i < start + len; i++)
            if (d[i] == '#' && i + 2 < start + len && Uri.IsHexDigit((char)d[i + 1]) && Uri.IsHexDigit((char)d[i + 2]))
            {
                sb.Append((char)Convert.ToInt32(Encoding.ASCII.GetString(d, i + 1, 2), 16));
                i += 2;
            }
            else
                sb.Append((char)d[i]);
        return sb.ToString();
    }
}
