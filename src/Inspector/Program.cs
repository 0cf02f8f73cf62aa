/*
 * Runs API checks from the command line: it finds every *.api file under a directory (the first
 * argument, or the current directory), loads each file as a test suite, makes its HTTP request
 * once, and checks each of its tests against that one response. It then writes a summary and
 * returns an exit code. Logging goes to the console and to a log file in the current directory,
 * with a short activity id on each line. Credentials are loaded once and shared by every request.
 * If they cannot be loaded, requests go out without them. The counters and the anyFailed flag run
 * across all files and decide the exit code.
 */
using System.Text;
using Engine;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Inspector
{
    class Program
    {
        static async Task<int> Main(string[] args)
        {
            // Logging is configured before the logger is first used, so the start messages reach
            // both appenders.
            ConfigureLogging();
            var logger = LogManager.GetLogger(typeof(Program));

            try
            {
                logger.Info("API Inspector Command Line Tool Started");
                logger.Info($"Arguments: {string.Join(" ", args)}");

                // Determine the working directory
                string workingDirectory = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();

                // A missing directory ends the run with exit code 1 and writes no summary.
                if (!Directory.Exists(workingDirectory))
                {
                    logger.Error($"Directory does not exist: {workingDirectory}");
                    return 1;
                }

                logger.Info($"Searching for *.api files in: {workingDirectory}");

                // Find all .api files
                var apiFiles = Directory.GetFiles(workingDirectory, "*.api", SearchOption.AllDirectories);

                // Finding no files counts as success: the run returns 0 with no summary.
                if (apiFiles.Length == 0)
                {
                    logger.Warn("No *.api files found in the specified directory");
                    return 0;
                }

                logger.Info($"Found {apiFiles.Length} *.api file(s)");

                // Load credentials
                var credentialsLoader = new CredentialsLoader(workingDirectory);
                var credentialsResult = credentialsLoader.Load();
                ICredentialsStore? credentialsStore = null;

                // A store is built only when loading succeeded and both Data and FilePath are set.
                // A success with either one null gives no store and no warning.
                if (credentialsResult.Success && credentialsResult.Data is not null && credentialsResult.FilePath is not null)
                {
                    logger.Info($"Credentials loaded from: {credentialsResult.FilePath}");
                    credentialsStore = new CredentialsStore(credentialsResult.FilePath, credentialsResult.Data);
                }
                else if (!credentialsResult.Success)
                {
                    logger.Warn($"Credentials not loaded: {credentialsResult.ErrorMessage}");
                }

                // Initialize test runner
                var testRunner = new TestRunner();
                var testRepository = new FileTestRepository();

                int totalTests = 0;
                int passedTests = 0;
                int failedTests = 0;
                bool anyFailed = false;

                // Process each .api file
                foreach (var apiFile in apiFiles)
                {
                    // Each file gets a fresh 8-character hex id, which the %property{activityid}
                    // patterns print on every log line written while that file is processed.
                    LogicalThreadContext.Properties["activityid"] = Guid.NewGuid().ToString("N")[..8];
                    logger.Info($"Processing: {apiFile}");

                    try
                    {
                        // Load test suite
                        var testSuite = new TestSuite(testRunner, testRepository);
                        // A new suite is built per file, but the runner and the repository are
                        // shared across all files.
                        await testSuite.LoadAsync(apiFile);

                        logger.Info($"Loaded {testSuite.Tests.Count} test(s) from {Path.GetFileName(apiFile)}");

                        // Read the request
                        string url = testSuite.RequestUrl;
                        string body = testSuite.RequestBody;
                        var httpAction = testSuite.SelectedAction;

                        // A file without a URL is skipped. Its tests are not counted and anyFailed
                        // is not set, so it cannot change the exit code.
                        if (string.IsNullOrWhiteSpace(url))
                        {
                            logger.Error($"No request URL found in {Path.GetFileName(apiFile)}");
                            continue;
                        }

                        logger.Info($"URL: {url}");
                        logger.Info($"HTTP Action: {httpAction}");

                        // Create API client with credentials
                        var apiClient = credentialsStore != null
                            ? new RestApiClient(credentialsStore)
                            : new RestApiClient();
                        // Headers come from the suite, so each file's request carries its own
                        // headers on top of any credentials.
                        apiClient.SetHeaders(testSuite.Headers);

                        // Make the API call
                        var requestContent = new System.Net.Http.StringContent(body ?? string.Empty, Encoding.UTF8, "application/json");
                        // A null body is sent as an empty string. The content type is always UTF-8
                        // JSON, whatever the HTTP action.
                        TestContext apiResponse;
                        try
                        {
                            // Only one call is made per file, and every test in the file is
                            // checked against this same response.
                            apiResponse = await apiClient.CallApiForTestAsync(url, requestContent, httpAction);
                            logger.Info($"API Response Status: {apiResponse.StatusCode}");
                        }
                        catch (Exception apiEx)
                        {
                            // If the call fails, each test counts toward both the total and the
                            // failures. For example, a file with 3 tests adds 3 to total and 3 to
                            // failed.
                            logger.Error($"API call failed: {apiEx.Message}");
                            // Mark all tests as failed
                            foreach (var test in testSuite.Tests)
                            {
                                test.Result = TestItem.TestResult.Failed;
                                totalTests++;
                                failedTests++;
                            }
                            anyFailed = true;
                            continue;
                        }

                        // Run tests
                        foreach (var test in testSuite.Tests)
                        {
                            // The total is raised before Run, so a test that throws still counts.
                            // It adds 1 to total and 1 to failed through the catch below.
                            totalTests++;
                            try
                            {
                                test.Result = testRunner.Run(test, apiResponse);
                                string status = test.Result == TestItem.TestResult.Passed ? "PASSED" : "FAILED";
                                logger.Info($"Test [{test.Type}] with operator [{test.Operator}] expecting [{test.Value}]: {status}");

                                // Any result other than Passed counts as a failure.
                                if (test.Result == TestItem.TestResult.Passed)
                                    passedTests++;
                                else
                                {
                                    failedTests++;
                                    anyFailed = true;
                                }
                            }
                            catch (Exception testEx)
                            {
                                logger.Error($"Test execution failed: {testEx.Message}");
                                test.Result = TestItem.TestResult.Failed;
                                failedTests++;
                                anyFailed = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception here, for example from LoadAsync, adds nothing to the
                        // counts but still makes the run return 125.
                        logger.Error($"Failed to process {apiFile}: {ex.Message}");
                        anyFailed = true;
                    }
                }

                // Summary
                logger.Info("==========================================================================");
                logger.Info("TEST EXECUTION SUMMARY");
                logger.Info("==========================================================================");
                logger.Info($"Total Tests: {totalTests}");
                logger.Info($"Passed: {passedTests}");
                logger.Info($"Failed: {failedTests}");

                // The guard avoids dividing by zero. For example, 7 passed out of 8 gives 7 / 8 *
                // 100 = 87.50%.
                if (totalTests > 0)
                {
                    double successRate = (double)passedTests / totalTests * 100;
                    logger.Info($"Success Rate: {successRate:F2}%");
                }

                logger.Info("==========================================================================");

                // The summary is written again with Console.WriteLine, without the log layout
                // prefix, followed by the log file path.
                Console.WriteLine("==========================================================================");
                Console.WriteLine("TEST EXECUTION SUMMARY");
                Console.WriteLine("==========================================================================");
                Console.WriteLine($"Total Tests: {totalTests}");
                Console.WriteLine($"Passed: {passedTests}");
                Console.WriteLine($"Failed: {failedTests}");
                if (totalTests > 0)
                {
                    double successRate = (double)passedTests / totalTests * 100;
                    Console.WriteLine($"Success Rate: {successRate:F2}%");
                }
                Console.WriteLine("==========================================================================");
                Console.WriteLine($"Log file: {GetLogFilePath()}");

                // 125 means at least one test or file failed. 0 means everything that ran passed.
                return anyFailed ? 125 : 0;
            }
            catch (Exception ex)
            {
                // Anything that escapes the per-file handling ends the run with exit code 1 and no
                // summary.
                logger.Fatal($"Unexpected error: {ex}");
                return 1;
            }
        }

        private static void ConfigureLogging()
        {
            // This global id tags log lines written outside the per-file loop, such as the start
            // messages and the summary.
            GlobalContext.Properties["activityid"] = Guid.NewGuid().ToString("N")[..8];

            // If the repository is not a log4net Hierarchy, no appenders are added and the default
            // setup is left unchanged.
            if (LogManager.GetRepository() is not Hierarchy hierarchy)
                return;

            hierarchy.Root.Level = Level.Info;
            // Without Configured set to true, a log4net Hierarchy treats itself as unconfigured
            // and drops every logging call.
            hierarchy.Configured = true;

            // Console appender
            var consoleAppender = new ConsoleAppender
            {
                Name = "ConsoleAppender",
                Layout = new PatternLayout("%d{yyyy-MM-dd HH:mm:ss} [%property{activityid}] %-5p %c{1} - %m%n")
            };
            // ActivateOptions has to be called after the properties are set, or the appender does
            // not use them.
            consoleAppender.ActivateOptions();

            // File appender
            string logFilePath = Path.Combine(Directory.GetCurrentDirectory(), "api_inspector.log");
            // The file is written to the process's current directory, not to the scanned
            // directory. Because AppendToFile is false, each run overwrites it. Its timestamps are
            // in UTC.
            var fileAppender = new FileAppender
            {
                Name = "FileAppender",
                File = logFilePath,
                AppendToFile = false,
                Layout = new PatternLayout("%utcdate{yyyy-MM-ddTHH:mm:ss.fffZ} %-5level %property{activityid} %message%newline")
            };
            // For a FileAppender, ActivateOptions is also the point where the file is opened.
            fileAppender.ActivateOptions();

            hierarchy.Root.AddAppender(consoleAppender);
            hierarchy.Root.AddAppender(fileAppender);
        }

        /// <summary>
        /// Reads the path back from the first FileAppender on the root logger. If there is none,
        /// for example because the repository is not a Hierarchy, it returns the bare file name.
        /// </summary>
        private static string GetLogFilePath()
        {
            if (LogManager.GetRepository() is Hierarchy hierarchy)
            {
                foreach (var appender in hierarchy.Root.Appenders)
                {
                    if (appender is FileAppender fileAppender)
                    {
                        return fileAppender.File ?? "api_inspector.log";
                    }
                }
            }
            return "api_inspector.log";
        }
    }
}
