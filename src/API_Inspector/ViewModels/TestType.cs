/*
 * Kinds of test check: status code, response time, content type, JSON path, variable or extract.
 */
namespace API_Inspector.ViewModels;

public enum TestType
{
    StatusCode = 0,
    ResponseTime = 1,
    ContentType = 2,
    JsonPath = 3,
    Variable = 4,
    Extract = 5,
}
