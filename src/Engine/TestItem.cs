/*
 * Holds one response check: the path or option to read, the expected Value, the check type, the
 * comparison operator and the outcome, which starts as NotRun.
 */
namespace Engine
{
    public class TestItem
    {
        public enum TestResult
        {
            Passed,
            Failed,
            NotRun
        }

        public string Option { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;

        public TestType Type { get; set; }

        public ComparisonOperator Operator { get; set; }

        /// <summary>
        /// Excluded from JSON so that the full operator list is not serialized with every saved
        /// test.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public IEnumerable<ComparisonOperator> Operators =>
            Enum.GetValues<ComparisonOperator>();

        public TestResult Result { get; set; } = TestResult.NotRun;
    }
}
