namespace GaldeLio.Core;

public static class AppVersion
{
    /// <summary>
    /// The build number a program file's product version carries after its '+', as in "2.4.1+5123";
    /// null when there is none.
    /// </summary>
    public static int? BuildIdFrom(string? productVersion)
    {
        var plus = productVersion?.IndexOf('+') ?? -1;
        return plus >= 0 && int.TryParse(productVersion![(plus + 1)..].Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var build) ? build : null;
    }
}
