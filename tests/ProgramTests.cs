/*
 * End-to-end tests that start the uploader as a separate dotnet process and then check the
 * database rows it leaves behind. Each test instance has its own GUID and temp folder. Run
 * launches the process with a stubs folder first on PATH. Rows reads back only the rows whose Id
 * begins with that GUID, so tests sharing one database only compare their own rows. The tests
 * check exit codes, console text, and the stored Json or Bytes values through an insert, an update
 * and failing cases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using MySql.Data.MySqlClient;
using Xunit;

namespace Pomelo.Booster.ConfigurationCollector.Tests
{
    /// <summary>
    /// Runs the built uploader as its own process, as users do, against the README's MariaDB
    /// database, and reads the stored rows back. Every test uses its own GUID in its Ids.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The uploader receives this through -c and Rows opens it directly, so both read and write
        /// the same database.
        /// </summary>
        static readonly string _conn = Environment.GetEnvironmentVariable("COLLECTOR_CONNECTION")
            ?? "Server=localhost;Database=collector;Uid=collector;Pwd=collector";

        /// <summary>
        /// xUnit builds a new instance for each test and each Theory case, so every case gets a
        /// fresh GUID that serves as the file name and the Id prefix.
        /// </summary>
        readonly string _id = Guid.NewGuid().ToString("N");

        /// <summary>
        /// This is the uploader's working directory and also the folder passed to -i and -b.
        /// </summary>
        readonly string _work = Directory.CreateTempSubdirectory().FullName;

        [Fact]
        public void JsonnetFileIsCompiledAndStoredThenUpdated()
        {
            // The stored row's Id is the file name without its extension, which is the bare GUID.
            var file = Path.Combine(_work, _id + ".jsonnet");
            File.WriteAllText(file, "local n = 3; { count: n * 2 }");
            Assert.Equal(0, Run("-f", file, "-c", _conn).ExitCode);
            // The compiled JSON is expected beside the source with the same base name, and 3 * 2
            // gives 6.
            var json = File.ReadAllText(Path.Combine(_work, _id + ".json"));
            Assert.Contains("\"count\": 6", json);
            Assert.Equal(new Dictionary<string, object> { [_id] = json }, Rows("Configurations", "Json"));

            File.WriteAllText(file, "local n = 3; { count: n + 4 }");
            Assert.Equal(0, Run("-f", file, "-c", _conn).ExitCode);
            // The text is compared exactly, so a change in indentation or in the trailing newline
            // fails this check.
            Assert.Equal(new Dictionary<string, object> { [_id] = "{\n   \"count\": 7\n}\n" }, Rows("Configurations", "Json"));

            // Writing a different .json before the broken source means the check below fails if
            // that file is uploaded instead of the stored 7 being kept.
            File.WriteAllText(Path.Combine(_work, _id + ".json"), "{ \"count\": 0 }");
            File.WriteAllText(file, "{ count: ");
            Assert.Equal(1, Run("-f", file, "-c", _conn).ExitCode);
            Assert.Equal(new Dictionary<string, object> { [_id] = "{\n   \"count\": 7\n}\n" }, Rows("Configurations", "Json"));
        }

        [Theory]
        [InlineData("-i", "GameIcons")]
        [InlineData("-b", "GameBackgrounds")]
        public void FolderPngsAreStoredThenUpdated(string mode, string table)
        {
            File.WriteAllBytes(Path.Combine(_work, _id + "-a.png"), new byte[] { 1, 2 });
            File.WriteAllBytes(Path.Combine(_work, _id + "-b.png"), new byte[] { 3 });
            // The .txt file must be skipped, so only the two .png files appear as rows.
            File.WriteAllBytes(Path.Combine(_work, _id + "-c.txt"), new byte[] { 4 });
            var run = Run(mode, _work, "-c", _conn);
            Assert.Equal(0, run.ExitCode);
            Assert.Contains($"Uploading {_id}-a.png...", run.Output);
            Assert.Equal(new Dictionary<string, object>
            {
                [_id + "-a"] = new byte[] { 1, 2 },
                [_id + "-b"] = new byte[] { 3 },
            }, Rows(table, "Bytes"));

            File.WriteAllBytes(Path.Combine(_work, _id + "-a.png"), new byte[] { 5, 6, 7 });
            Assert.Equal(0, Run(mode, _work, "-c", _conn).ExitCode);
            var rows = Rows(table, "Bytes");
            Assert.Equal(new byte[] { 5, 6, 7 }, rows[_id + "-a"]);
            // A count of 2 shows the second run replaced the -a row instead of adding a new one.
            Assert.Equal(2, rows.Count);
        }

        [Fact]
        public void UnknownOptionIsRejected()
        {
            var run = Run("-x", "value");
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Invalid argument: -x", run.Output);
        }

        [Fact]
        public void LastModeWins()
        {
            File.WriteAllBytes(Path.Combine(_work, _id + ".png"), new byte[] { 9 });
            // With both -b and -i given, only the icons table may receive the row.
            Assert.Equal(0, Run("-b", _work, "-i", _work, "-c", _conn).ExitCode);
            Assert.Single(Rows("GameIcons", "Bytes"));
            Assert.Empty(Rows("GameBackgrounds", "Bytes"));
        }

        /// <summary>
        /// Starts ConfigurationCollector.dll in the test's working folder with the repo's stubs/
        /// first on PATH, and returns its exit code and standard output.
        /// </summary>
        (int ExitCode, string Output) Run(params string[] args)
        {
            var stubs = AppContext.BaseDirectory;
            // This walks up parent folders from the test output directory until one contains
            // stubs.
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
            {
                stubs = Path.GetDirectoryName(stubs);
            }

            var info = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = _work,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // The uploader DLL is loaded from the test output directory, so it must be built into
            // it.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ConfigurationCollector.dll"));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // Executables in stubs take precedence over same-named ones elsewhere on PATH.
            info.Environment["PATH"] = Path.Combine(stubs, "stubs") + Path.PathSeparator + info.Environment["PATH"];

            using (var process = Process.Start(info))
            {
                // Reading all output before WaitForExit stops the child from blocking on a full
                // pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// Reads Id and the given column of every row of the table whose Id starts with this
        /// test's GUID.
        /// </summary>
        Dictionary<string, object> Rows(string table, string column)
        {
            var rows = new Dictionary<string, object>();
            using (var conn = new MySqlConnection(_conn))
            {
                conn.Open();
                using (var cmd = new MySqlCommand($"SELECT `Id`, `{column}` FROM `{table}` WHERE `Id` LIKE @p1", conn))
                {
                    // The trailing % makes LIKE match suffixed Ids such as GUID-a. The N format
                    // uses only hex digits, so the GUID contains no wildcards.
                    cmd.Parameters.Add(new MySqlParameter("p1", _id + "%"));
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows[reader.GetString(0)] = reader.GetValue(1);
                        }
                    }
                }
            }
            return rows;
        }
    }
}
