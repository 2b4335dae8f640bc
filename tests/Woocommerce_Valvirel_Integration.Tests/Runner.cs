/*
 * Runs every test in this built assembly in-process through the xUnit assembly runner, counts
 * passes and failures from its callbacks, and turns the result into the process exit code.
 */
using System;
using System.Reflection;
using System.Threading;
using Xunit.Runners;

namespace Woocommerce_Valvirel_Integration.Tests
{
    /// <summary>
    /// Runs this assembly's tests in-process, started with no argument, since the program reads
    /// any command-line argument as an unattended run. Ends with "N passed, N failed".
    /// </summary>
    public static class Runner
    {
        public static int Main()
        {
            int passed = 0, failed = 0;
            var done = new ManualResetEventSlim();
            using (var runner = AssemblyRunner.WithoutAppDomain(Assembly.GetExecutingAssembly().Location))
            {
                runner.OnTestPassed = info => { passed++; Console.WriteLine("PASS " + info.TestDisplayName); };
                runner.OnTestFailed = info =>
                {
                    failed++;
                    Console.WriteLine("FAIL " + info.TestDisplayName + "\n" + info.ExceptionMessage + "\n" + info.ExceptionStackTrace);
                };
                runner.OnExecutionComplete = info => done.Set();
                // When TEST_FILTER is set, only tests whose display name contains its value as a
                // substring are run.
                string only = Environment.GetEnvironmentVariable("TEST_FILTER");
                if (only != null)
                    runner.TestCaseFilter = test => test.DisplayName.Contains(only);
                // Tests run one at a time, and the two counters are plain ints incremented inside
                // the callbacks.
                runner.Start(parallel: false);
                done.Wait();
                // The completion callback can fire before the runner reports Idle, so this loop
                // also waits for Idle before the runner is disposed.
                while (runner.Status != AssemblyRunnerStatus.Idle)
                    Thread.Sleep(100);
            }
            Console.WriteLine(passed + " passed, " + failed + " failed");
            // The exit code is 0 only with no failures and at least one pass, so a filter that
            // matches no test also returns 1.
            return failed == 0 && passed > 0 ? 0 : 1;
        }
    }
}
