/*
 * Command-line sample that lists every database the maintenance finds in the given folder, with
 * its source, path, minimum ODS version, size, time estimate and job names. It lists all of them
 * first and only then maintains them one at a time, printing each progress report and each final
 * result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Axis.Core.Threading;

namespace DatabaseMaintenance.Example
{
    /// <summary>
    /// Lists the databases in a folder, then maintains each one, printing every progress report.
    /// Usage: dotnet run --project example -- &lt;database folder&gt; &lt;log folder&gt;
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            // Exactly two arguments are needed; anything else prints the usage and exits with code
            // 2.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: dotnet run --project example -- <database folder> <log folder>");
                return 2;
            }

            var maintenance = MaintenanceFactory.CreateMaintenance();
            var infos = await maintenance.GetMaintenanceInfosAsync(new MaintenanceParameters(args[0], args[1], MaintenanceCaller.StandaloneDatabaseMaintainer));
            foreach (var info in infos)
            {
                Console.WriteLine($"{info.DatabaseSource}: {info.DatabaseFilePath}, ODS {info.MinimumOdsVersion}, {info.DatabaseSize} bytes, estimate {info.EstimatedMaxTime}, jobs: {string.Join(", ", info.MaintenanceJobs.Select(job => job.JobName))}");
            }

            // Each maintenance is awaited before the next starts, so databases are maintained in
            // listed order, one at a time.
            foreach (var info in infos)
            {
                var result = await maintenance.PerformMaintenanceAsync(info, new ConsoleProgress());
                Console.WriteLine($"{info.DatabaseSource}: {result}");
            }

            return 0;
        }

        private class ConsoleProgress : IPartialResult<MaintenanceProgress>
        {
            public void Report(MaintenanceProgress value)
            {
                // Indents each report under its database and joins its output lines with spaces.
                Console.WriteLine($"  {value.MaintenanceProgressStep} {string.Join(" ", value.Output)}");
            }
        }
    }
}
