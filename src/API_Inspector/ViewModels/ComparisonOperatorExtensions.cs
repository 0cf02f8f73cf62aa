/*
 * Gives a comparison operator its localized label from the resource key ComparisonOperator_ plus
 * its enum name, falling back to that name.
 */
using System.Resources;
using API_Inspector.Properties;
using Engine;

namespace API_Inspector.ViewModels;

public static class ComparisonOperatorExtensions
{
    public static string ToDisplayString(this ComparisonOperator op)
    {
        string key = $"ComparisonOperator_{op}";
        string? loc = Strings.ResourceManager.GetString(key, Strings.Culture);
        return loc ?? op.ToString();
    }
}
