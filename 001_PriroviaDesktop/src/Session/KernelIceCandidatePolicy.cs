namespace Prirovia.Desktop.Session;

using System.Globalization;

public static class KernelIceCandidatePolicy
{
    private static bool FakeIpTunAddress(string address)
    {
        var parts = address.Split('.');
        // Each of the four parts must be 1 to 3 digits no greater than 255; anything else is
        // treated as not matching.
        if (parts.Length != 4 || parts.Any(part => part.Length is < 1 or > 3 || !part.All(character => character is >= '0' and <= '9') || int.Parse(part, CultureInfo.InvariantCulture) > 255))
        {
            return false;
        }
        int second = int.Parse(parts[1], CultureInfo.InvariantCulture);
        return parts[0] == "198" && second is 18 or 19;
    }

    public static bool Allowed(string? candidate)
    {
        if (candidate is null)
        {
            return true;
        }
        string[] fields = [.. candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(10)];
        if (fields.Length < 8 || fields[6] != "typ")
        {
            return true;
        }
        return fields[7] != "host" || !FakeIpTunAddress(fields[4]);
    }
}
