/*
 * Uploads build data to a MySQL database from the command line. Main first reads every argument
 * into static fields through MoveNext and only then acts on the chosen mode. With -f it runs
 * jsonnet.exe to compile one file to JSON and stores that text in Configurations. With -i or -b it
 * stores every .png in a folder as bytes in GameIcons or GameBackgrounds. Each store is an upsert
 * keyed by the file name without extension: an Is...Existed count picks Update... or Insert...,
 * and both run on the same open connection.
 */
using System.IO;
using System.Linq;
using System.Diagnostics;
using MySql.Data.MySqlClient;
using System;

namespace Pomelo.Booster.ConfigurationCollector
{
    class Program
    {
        /// <summary>
        /// Holds the Jsonnet file path for -f, or the folder path for -i and -b; whichever of these
        /// flags comes last sets it.
        /// </summary>
        static string _file;
        /// <summary>
        /// Connection string taken from -c; every upload opens its own connection with it.
        /// </summary>
        static string _conn;

        static string[] _args;

        /// <summary>
        /// Index of the last argument consumed; it starts at -1 so the first MoveNext reads index
        /// 0.
        /// </summary>
        static int _current = -1;

        /// <summary>
        /// Stays -1 when none of -f, -i or -b is given, which prints a missing argument and exits
        /// with 1.
        /// </summary>
        static int mode = -1;

        static void Main(string[] args)
        {
            _args = args;
            // Runs while unread arguments remain. For "-f a.jsonnet -c x" (count 4), each pass
            // reads a flag and then its value at indexes 0 to 3. A flag given last with no value
            // makes MoveNext index past the array and throw.
            while (_current < _args.Count() - 1)
            {
                var cmd = MoveNext();
                switch (cmd)
                {
                    // A later mode flag replaces both mode and _file, so "-f a.jsonnet -i icons"
                    // runs icon mode on "icons".
                    case "-i":
                        mode = 1;
                        _file = MoveNext();
                        break;
                    case "-b":
                        mode = 2;
                        _file = MoveNext();
                        break;
                    case "-f":
                        mode = 0;
                        _file = MoveNext();
                        break;
                    case "-c":
                        _conn = MoveNext();
                        break;
                    default:
                        Console.WriteLine("Invalid argument: " + cmd);
                        Environment.Exit(1);
                        break;
                }
            }

            if (mode == 0)
            {
                // "conf/game.jsonnet" gives "game", which names both the JSON output in the
                // current directory and the row Id.
                var name = Path.GetFileNameWithoutExtension(_file);

                // Compile Jsonnet file into JSON.
                var arg = $"\"{_file}\" -o \"{Path.Combine(Environment.CurrentDirectory, name + ".json")}\"";
                var process = new Process();
                process.StartInfo.FileName = "jsonnet.exe";
                process.StartInfo.Arguments = arg;
                // Only stderr is redirected; it is read before WaitForExit, so a compiler that
                // fills the stderr pipe never blocks. A failed compile exits with 1 and uploads
                // nothing, not even a JSON file left at that path by an earlier run.
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.UseShellExecute = false;
                process.Start();

                // Print result.
                Console.WriteLine(process.StandardError.ReadToEnd());
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    Environment.Exit(1);
                }

                // Read result JSON.
                var json = File.ReadAllText(Path.Combine(Environment.CurrentDirectory, name + ".json"));

                // The database is reached only after jsonnet has exited with 0.
                using (var conn = new MySqlConnection(_conn))
                {
                    conn.Open();

                    Console.WriteLine($"Uploading {name}...");

                    // Because of this count check, a rerun replaces the stored JSON for the same
                    // name rather than adding a second row.
                    if (IsConfigExisted(conn, name))
                    {
                        UpdateConfig(conn, name, json);
                    }
                    else
                    {
                        InsertConfig(conn, name, json);
                    }
                }
            }
            else if (mode == 1)
            {
                // GetFiles lists only the top level of the folder, not its subfolders.
                var files = Directory.GetFiles(_file);
                // EndsWith here is case-sensitive, so a file named "A.PNG" is not uploaded.
                foreach (var file in files.Where(y => y.EndsWith(".png")))
                {
                    var bytes = File.ReadAllBytes(file);
                    // "sword.png" becomes Id "sword"; files that differ only in extension are not
                    // an issue because only .png files get here.
                    var name = Path.GetFileNameWithoutExtension(file);

                    // A connection is opened and disposed for each file, so a failure stops the
                    // loop but leaves earlier files stored.
                    using (var conn = new MySqlConnection(_conn))
                    {
                        conn.Open();

                        Console.WriteLine($"Uploading {Path.GetFileName(file)}...");

                        if (IsIconExisted(conn, name))
                        {
                            UpdateIcon(conn, name, bytes);
                        }
                        else
                        {
                            InsertIcon(conn, name, bytes);
                        }
                    }
                }
            }
            else if (mode == 2)
            {
                // Same flow as icon mode, but it checks and writes the GameBackgrounds table.
                var files = Directory.GetFiles(_file);
                foreach (var file in files.Where(y => y.EndsWith(".png")))
                {
                    var bytes = File.ReadAllBytes(file);
                    var name = Path.GetFileNameWithoutExtension(file);

                    using (var conn = new MySqlConnection(_conn))
                    {
                        conn.Open();

                        Console.WriteLine($"Uploading {Path.GetFileName(file)}...");

                        if (IsBackgroundExisted(conn, name))
                        {
                            UpdateBackground(conn, name, bytes);
                        }
                        else
                        {
                            InsertBackground(conn, name, bytes);
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("Missing argument: -f, -i or -b");
                Environment.Exit(1);
            }
        }

        private static void UpdateIcon(MySqlConnection conn, string id, byte[] icon)
        {
            using (var cmd = new MySqlCommand("UPDATE `GameIcons` SET `Bytes` = @p1 WHERE `Id` = @p2", conn))
            {
                cmd.Parameters.Add(new MySqlParameter("p1", icon));
                cmd.Parameters.Add(new MySqlParameter("p2", id));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Called only after IsIconExisted returned false for this Id on the same connection.
        /// </summary>
        private static void InsertIcon(MySqlConnection conn, string id, byte[] icon)
        {
            using (var cmd = new MySqlCommand($"INSERT INTO `GameIcons` (`Id`, `Bytes`) VALUES (@p1, @p2)", conn))
            {
                cmd.Parameters.Add(new MySqlParameter("p1", id));
                cmd.Parameters.Add(new MySqlParameter("p2", icon));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// ExecuteScalar returns the matching row count; any value of 1 or more, duplicates
        /// included, counts as existing.
        /// </summary>
        private static bool IsIconExisted(MySqlConnection conn, string id)
        {
            using (var cmd = new MySqlCommand("SELECT COUNT(1) FROM `GameIcons` WHERE `Id` = @p1", conn))
            {
                cmd.Parameters.Add(new MySqlParameter("p1", id));
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Overwrites the image bytes of an existing background row; a missing Id changes nothing.
        /// </summary>
        private static void UpdateBackground(MySqlConnection conn, string id, byte[] background)
        {
            using (var cmd = new MySqlCommand("UPDATE `GameBackgrounds` SET `Bytes` = @p1 WHERE `Id` = @p2", conn))
            {
                cmd.Parameters.Add(new MySqlParameter("p1", background));
                cmd.Parameters.Add(new MySqlParameter("p2", id));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Called only after IsBackgroundExisted returned false for this Id.
        /// </summary>
        private static void InsertBackground(MySqlConnection conn, string id, byte[] background)
        {
            using (var cmd = new MySqlCommand($"INSERT INTO `GameBackgrounds` (`Id`, `Bytes`) VALUES (@p1, @p2)", conn))
            {
                cmd.Parameters.Add(new MySqlParameter("p1", id));
                cmd.Parameters.Add(new MySqlParameter("p2", background));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same count test as IsIconExisted, but against GameBackgrounds.
        /// </summary>
        private static bool IsBackgroundExisted(MySqlConnection conn, string id)
        {
            using (var cmd = new MySqlCommand("SELECT COUNT(1) FROM `GameBackgrounds` WHERE `Id` = @p1", conn))
            {
                cmd.Parameters.Add(new MySqlParameter("p1", id));
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Stores the whole compiled JSON text, replacing the previous Json value for this Id.
        /// </summary>
        private static void UpdateConfig(MySqlConnection conn, string id, string json)
        {
            using (var cmd = new MySqlCommand("UPDATE `Configurations` SET `Json` = @p1 WHERE `Id` = @p2", conn))
            {
                cmd.Parameters.Add(new MySqlParameter("p1", json));
                cmd.Parameters.Add(new MySqlParameter("p2", id));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Called only when IsConfigExisted found no row for this name.
        /// </summary>
        private static void InsertConfig(MySqlConnection conn, string id, string json)
        {
            using (var cmd = new MySqlCommand($"INSERT INTO `Configurations` (`Id`, `Json`) VALUES (@p1, @p2)", conn))
            {
                cmd.Parameters.Add(new MySqlParameter("p1", id));
                cmd.Parameters.Add(new MySqlParameter("p2", json));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true when one or more Configurations rows match the Id.
        /// </summary>
        private static bool IsConfigExisted(MySqlConnection conn, string id)
        {
            using (var cmd = new MySqlCommand("SELECT COUNT(1) FROM `Configurations` WHERE `Id` = @p1", conn))
            {
                cmd.Parameters.Add(new MySqlParameter("p1", id));
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Pre-increments the shared cursor and then reads, so a flag and its value are consumed in
        /// sequence and the loop in Main sees the updated index.
        /// </summary>
        private static string MoveNext()
        {
            return _args[++_current];
        }
    }


}
