/*
 * Operators an assertion can apply: equality, existence, matching, length bounds, containment and
 * ordering comparisons, each with its negation or bound.
 */
namespace Engine
{
    public enum ComparisonOperator
    {
        Equals,
        DoesNotEqual,
        Exists,
        DoesNotExist,
        Matches,
        LengthEquals,
        LengthGreaterThanOrEqual,
        LengthLessThanOrEqual,
        Contains,
        DoesNotContain,
        LessThan,
        LessThanOrEqual,
        GreaterThan,
        GreaterThanOrEqual
    }
}
