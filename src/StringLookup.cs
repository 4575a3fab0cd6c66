// Stand-in for the program's table of hidden strings: it decodes nothing. Each id is given back
// as its own text, so a job that rests on a hidden string runs with that text.
using System.Globalization;

public static class StringLookup
{
    public static string Get(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
