/*
 * Checks a response context against a TestItem and returns Passed or Failed. Variable and Extract
 * tests read a JSON path from the body and store the resolved text in the variable store. Other
 * types pick an actual value and compare its text with Value under the chosen operator. JSON paths
 * are resolved by stripping a leading "$", splitting at dots outside brackets and walking
 * properties and indices recursively; any missing step yields null. Errors are logged and become
 * null, false or Failed rather than propagating.
 */
using log4net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Engine
{
    public class TestRunner : ITestRunner
    {
        /// <summary>
        /// One logger is shared by all runner instances.
        /// </summary>
        private static readonly ILog log =
           LogManager.GetLogger(typeof(TestRunner));
        /// <summary>
        /// Null when the parameterless constructor is used; every Variable or Extract test then
        /// fails at the first check in ExecuteVariableCommand.
        /// </summary>
        private readonly IVariableStore? _variableStore;

        public TestRunner()
        {
        }

        public TestRunner(IVariableStore variableStore)
        {
            _variableStore = variableStore;
        }

        public TestItem.TestResult Run(TestItem test, TestContext ctx)
        {
            // Any exception not handled deeper down, such as a context member throwing, is
            // reported as Failed instead of escaping to the caller.
            try
            {
                // These tests ignore Operator. They pass only when a value was resolved and
                // stored.
                if (test.Type == TestType.Variable || test.Type == TestType.Extract)
                {
                    return ExecuteVariableCommand(test, ctx) ? TestItem.TestResult.Passed : TestItem.TestResult.Failed;
                }

                // Unlisted types yield a null actual, which DoesNotExist treats as missing.
                // JsonSchema compares against the raw body text.
                object? actual = test.Type switch
                {
                    TestType.StatusCode => ctx.StatusCode,
                    TestType.ResponseTime => ctx.ResponseTimeMs,
                    TestType.ContentType => ctx.ContentType,
                    TestType.JsonSchema => ctx.Body,
                    TestType.JsonPath => EvaluateJsonPath(ctx.Body, test.Option),
                    _ => null
                };

                return Evaluate(test, actual) ? TestItem.TestResult.Passed : TestItem.TestResult.Failed;
            }
            catch
            {
                return TestItem.TestResult.Failed;
            }
        }

        /// <summary>
        /// Option is the source JSON path and Value is the target spec. Each rejected input logs a
        /// warning and returns false, so Run reports Failed.
        /// </summary>
        private bool ExecuteVariableCommand(TestItem test, TestContext ctx)
        {
            if (_variableStore == null)
            {
                log.Warn("Variable command failed: variable store is not configured.");
                return false;
            }

            string sourcePath = test.Option?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                log.Warn("Variable command failed: JSON path option is empty.");
                return false;
            }

            string targetSpec = test.Value?.Trim() ?? string.Empty;
            // Only Extract falls back to a name taken from the path. For example,
            // "$.data.items[0].id" gives "id". A Variable test with an empty Value fails below.
            if (string.IsNullOrWhiteSpace(targetSpec) && test.Type == TestType.Extract)
            {
                targetSpec = InferVariableNameFromPath(sourcePath);
            }

            if (string.IsNullOrWhiteSpace(targetSpec))
            {
                log.Warn("Variable command failed: target variable name is empty.");
                return false;
            }

            // Prefixes are case-insensitive. "collection:" routes to the collection store;
            // "runtime:" or no prefix goes to the runtime store. For example,
            // "Collection:{{token}}" becomes "token" in the collection store.
            bool isCollectionTarget = targetSpec.StartsWith("collection:", StringComparison.OrdinalIgnoreCase);
            if (isCollectionTarget)
            {
                targetSpec = targetSpec.Substring("collection:".Length);
            }
            else if (targetSpec.StartsWith("runtime:", StringComparison.OrdinalIgnoreCase))
            {
                targetSpec = targetSpec.Substring("runtime:".Length);
            }

            string variableName = NormalizeVariableName(targetSpec);
            if (string.IsNullOrWhiteSpace(variableName))
            {
                log.Warn("Variable command failed: variable name is invalid.");
                return false;
            }

            // ResolvePath already returns text, so the ToString below keeps that text. A missing
            // path, unparsable body or failed lookup all arrive here as null.
            object? resolved = EvaluateJsonPath(ctx.Body, sourcePath);
            if (resolved == null)
            {
                log.Warn($"Variable command failed for '{variableName}': source path '{sourcePath}' did not resolve.");
                return false;
            }

            string stringValue = resolved.ToString() ?? string.Empty;

            if (isCollectionTarget)
            {
                _variableStore.SetCollection(variableName, stringValue);
                log.Info("Variable set in collection store: " + variableName);
            }
            else
            {
                _variableStore.SetRuntime(variableName, stringValue);
                log.Info("Variable set in runtime store: " + variableName);
            }

            return true;
        }

        /// <summary>
        /// Strips one layer of double or single braces and trims inside them. For example, "{{
        /// token }}" becomes "token" and "{id}" becomes "id". Other text is returned trimmed.
        /// </summary>
        private static string NormalizeVariableName(string rawName)
        {
            var normalized = rawName.Trim();

            if (normalized.StartsWith("{{", StringComparison.Ordinal) && normalized.EndsWith("}}", StringComparison.Ordinal) && normalized.Length > 4)
            {
                return normalized.Substring(2, normalized.Length - 4).Trim();
            }

            if (normalized.StartsWith("{", StringComparison.Ordinal) && normalized.EndsWith("}", StringComparison.Ordinal) && normalized.Length > 2)
            {
                return normalized.Substring(1, normalized.Length - 2).Trim();
            }

            return normalized;
        }

        /// <summary>
        /// Takes the last dotted segment and drops anything from its first bracket. For example,
        /// "$.items[2]" gives "items", while "$[0]" gives an empty name, which the caller rejects.
        /// </summary>
        private static string InferVariableNameFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            var normalized = path.Trim();
            if (normalized.StartsWith("$."))
            {
                normalized = normalized.Substring(2);
            }
            else if (normalized.StartsWith("$"))
            {
                normalized = normalized.Substring(1);
            }

            var lastSegment = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
            var bracketIndex = lastSegment.IndexOf('[');
            if (bracketIndex >= 0)
            {
                lastSegment = lastSegment.Substring(0, bracketIndex);
            }

            return lastSegment.Trim();
        }

        /// <summary>
        /// All comparisons use the text of actual, so status code 200 equals Value "200". Equality
        /// is exact and case-sensitive.
        /// </summary>
        private bool Evaluate(TestItem test, object? actual)
        {
            var expected = test.Value;
            // "null" is only for logging; the comparisons below still see a real null.
            var actualStr = actual?.ToString() ?? "null";

            log.Debug($"[Evaluate] Operator={test.Operator} " +
                      $"Actual='{actualStr}' Expected='{expected}'");

            try
            {
                // With a null actual, both Contains and DoesNotContain are false, Matches tests an
                // empty string, and the length checks use 0. A non-numeric Value makes int.Parse
                // throw, and an invalid regex pattern throws too; the catch below turns either
                // into false.
                var result = test.Operator switch
                {
                    ComparisonOperator.Equals =>
                        actual?.ToString() == expected,

                    ComparisonOperator.DoesNotEqual =>
                        actual?.ToString() != expected,

                    ComparisonOperator.Exists => actual != null,

                    ComparisonOperator.DoesNotExist => actual == null,

                    ComparisonOperator.Contains =>
                        actual?.ToString()?.Contains(expected) == true,

                    ComparisonOperator.DoesNotContain =>
                        actual?.ToString()?.Contains(expected) == false,

                    ComparisonOperator.Matches =>
                        Regex.IsMatch(actual?.ToString() ?? "", expected),

                    ComparisonOperator.LengthEquals =>
                        (actual?.ToString()?.Length ?? 0) == int.Parse(expected),

                    ComparisonOperator.LengthGreaterThanOrEqual =>
                        (actual?.ToString()?.Length ?? 0) >= int.Parse(expected),

                    ComparisonOperator.LengthLessThanOrEqual =>
                        (actual?.ToString()?.Length ?? 0) <= int.Parse(expected),

                    ComparisonOperator.GreaterThan =>
                        CompareNumbers(actual, expected, (a, b) => a > b),

                    ComparisonOperator.GreaterThanOrEqual =>
                        CompareNumbers(actual, expected, (a, b) => a >= b),

                    ComparisonOperator.LessThan =>
                        CompareNumbers(actual, expected, (a, b) => a < b),

                    ComparisonOperator.LessThanOrEqual =>
                        CompareNumbers(actual, expected, (a, b) => a <= b),

                    _ => false
                };

                log.Debug($"Operator {test.Operator} evaluation result: {result}");
                return result;
            }
            catch (Exception ex)
            {
                log.Warn($"Error evaluating operator {test.Operator} | " +
                         $"Actual: '{actualStr}' | " +
                         $"Expected: '{expected}'. " +
                         $"Exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Parsing uses the current culture, so decimal separators in responses and Values must
        /// match it. A JSON array compares by its number of items, as the quick tests' count
        /// checks expect.
        /// </summary>
        private bool CompareNumbers(object? actual, string expected,
            Func<double, double, bool> cmp)
        {
            // Text starting with '[' is counted as an array. For example, "[1,2,3]" with
            // GreaterThan and Value "2" compares 3 > 2. Invalid JSON throws, and Evaluate turns
            // that into false. Unparsable text on either side gives false.
            var text = actual?.ToString();
            if (text?.StartsWith('[') == true)
            {
                using var array = JsonDocument.Parse(text);
                text = array.RootElement.GetArrayLength().ToString();
            }

            return double.TryParse(text, out var a) &&
                   double.TryParse(expected, out var b) &&
                   cmp(a, b);
        }

        /// <summary>
        /// "$" returns the whole root as text. "$." is stripped, and "$[0].name" becomes
        /// "[0].name". A path without "$", such as "data.id", is used as written.
        /// </summary>
        private object? EvaluateJsonPath(string json, string path)
        {
            try
            {
                log.Debug($"[JsonPath] Evaluating path '{path}'");

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                if (path == "$")
                {
                    return root.ToString();
                }

                if (path.StartsWith("$."))
                    path = path.Substring(2);
                else if (path.StartsWith("$["))
                    path = path.Substring(1);

                // For example, "data[0].items[1].value" gives "data[0]", "items[1]" and "value".
                // An empty path gives no segments, so the root itself is returned.
                var segments = SplitPath(path);

                return ResolvePath(root, segments, 0);

            }
            catch (Exception ex)
            {
                // Covers invalid JSON, index overflow and property lookups on non-objects; callers
                // see only null.
                log.Warn($"[JsonPath] Error evaluating path '{path}': {ex}");
                return null;
            }
        }

        /// <summary>
        /// Splits a JSON path into individual segments while preserving nested brackets.
        /// </summary>
        /// <param name="path">
        /// The JSON path string (e.g., "data[0].items[1].value").
        /// </param>
        /// <returns>
        /// A list of path segments. Each segment is either:
        /// - A non-array property (e.g., "data")
        /// - An array segment including bracket(s) (e.g., "[0]" or "[0][1]")
        /// </returns>
        /// <remarks>
        /// This method ensures that dots inside brackets or nested brackets 
        /// are not treated as separators. Essential for parsing paths like 
        /// "matrix[0][1].value".
        /// </remarks>
        private static List<string> SplitPath(string path)
        {
            // A dot directly after another dot yields an empty segment. A trailing dot adds
            // nothing, because only a non-empty remainder is added at the end.
            var segments = new List<string>();
            var current = new System.Text.StringBuilder();
            int bracketDepth = 0; // Tracks nesting of brackets

            foreach (var c in path)
            {
                if (c == '.' && bracketDepth == 0)
                {
                    // Dot not inside brackets → segment separator
                    segments.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                // Track bracket depth for nested arrays
                if (c == '[') bracketDepth++;
                if (c == ']') bracketDepth--;

                current.Append(c);
            }
            if (current.Length > 0)
                segments.Add(current.ToString());

            return segments;
        }

        /// <summary>
        /// Attempts to parse a JSON array segment that may include one or more indices.
        /// For example: "matrix[0][1]" returns prop="matrix", indices=[0,1], and "[0][1]" returns
        /// prop="", indices=[0,1].
        /// </summary>
        private static bool TryParseArraySegment(
            string segment,
            out string prop,
            out List<int> indices)
        {
            // The regex accepts only non-negative digit indices. "items[-1]" or "items[x]" fail
            // here and are looked up as literal property names. Indices too large for an int
            // throw, and EvaluateJsonPath turns that into null.
            prop = "";
            indices = new List<int>();

            // Match "name[0][1]..." or "[0][1]..."
            var m = Regex.Match(segment, @"^([^\[]*)((\[\d+\])+)$");
            if (!m.Success)
                return false;

            prop = m.Groups[1].Value;
            var indexGroup = m.Groups[2].Value;

            foreach (Match im in Regex.Matches(indexGroup, @"\[(\d+)\]"))
                indices.Add(int.Parse(im.Groups[1].Value));

            return true;
        }

        /// <summary>
        /// Results are turned into strings here because the JsonDocument is disposed when
        /// EvaluateJsonPath returns, after which elements cannot be read. A JSON string comes back
        /// unquoted, and an object or array as its JSON text, which is what lets CompareNumbers
        /// count arrays.
        /// </summary>
        private object? ResolvePath(
            JsonElement element,
            List<string> segments,
            int index = 0)
        {
            // End of path: return the resolved value as a string; a boolean as its JSON literal
            if (index >= segments.Count)
                return element.ValueKind is JsonValueKind.True or JsonValueKind.False ? element.GetRawText() : element.ToString();

            string seg = segments[index];
            log.Info($"[JsonPath] Segment='{seg}' Index={index}");

            // Handle segments that start with [index] at the beginning (like "[0].name")
            if (Regex.IsMatch(seg, @"^\[\d+\]$"))
            {
                if (element.ValueKind != JsonValueKind.Array)
                    return null;

                int arrayIndex = int.Parse(Regex.Match(seg, @"\d+").Value);
                if (arrayIndex >= element.GetArrayLength())
                    return null;

                return ResolvePath(element[arrayIndex], segments, index + 1);
            }

            // Handle array segments like "items[0]" or "matrix[0][1]", or "[0][1]" at the beginning
            if (TryParseArraySegment(seg, out string prop, out var indices))
            {
                // Access property first; indices alone start at the element itself
                var arr = element;
                // With an empty prop, as in "[0][1]", indexing starts on the current element.
                if (prop.Length > 0 && !element.TryGetProperty(prop, out arr))
                    return null;

                // Traverse multiple array indexes sequentially
                foreach (var arrayIndex in indices)
                {
                    if (arr.ValueKind != JsonValueKind.Array)
                        return null;

                    if (arrayIndex >= arr.GetArrayLength())
                        return null;

                    // Each index steps one level deeper. For example, "matrix[0][1]" reads matrix,
                    // then item 0, then item 1 of that.
                    arr = arr[arrayIndex];
                }

                return ResolvePath(arr, segments, index + 1);
            }

            // Default: simple property access
            if (!element.TryGetProperty(seg, out var next))
                return null;

            return ResolvePath(next, segments, index + 1);
        }
    }
}
