/*
 * Labels a test type from the resource key TestType_ plus its enum name, falling back to the bare
 * name.
 */
using System.Resources;
using API_Inspector.Properties;

namespace API_Inspector.ViewModels;

public static class TestTypeExtensions
{
    public static string ToDisplayString(this TestType tt)
    {
        string key = $"TestType_{tt}";
        string? loc = Strings.ResourceManager.GetString(key, Strings.Culture);
        return loc ?? tt.ToString();
    }
}
