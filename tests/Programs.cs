/*
 * Helpers that find and start the solution's built programs and give each test its own Hera data
 * site. Root is found by walking up from the test output folder to SYSARO.sln. Exe adds the build
 * configuration, taken from the test's own output path, to build an executable path. Run feeds
 * standard input and collects both output streams. HeraSite creates a temporary folder with the
 * Hera program, runs the schema program with REGISTRY_ROOT pointing inside that folder, and reads
 * or changes its .mdb files through SQLite.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Xunit;

namespace SYSARO.Tests;

/// <summary>
/// Starts the built programs as a user starts them, each through its own executable.
/// </summary>
static class Programs
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// For a base directory like ".../bin/Debug/net10.0/", trimming the separator gives net10.0,
    /// its parent is Debug, and so the configuration is "Debug".
    /// </summary>
    private static readonly string s_configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;

    public static string Exe(string folder, string name) => Path.Combine(Root, folder, "bin", s_configuration, "net10.0", name);

    public static (int Code, string Out, string Err) Run(string exe, string arguments, IDictionary<string, string>? environment = null, string? input = null)
    {
        var start = new ProcessStartInfo(exe, arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The entries given here are set on top of the environment the child inherits.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Standard error is drained in the background while standard output is read, so a child
        // that writes a lot to either stream cannot block on a full pipe.
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input ?? "");
        // Closing standard input lets the program see the end of its input when it asks for more
        // than was given.
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEnd();
        // After two minutes the whole process tree is killed.
        if (!process.WaitForExit(120_000))
            process.Kill(true);
        return (process.ExitCode, stdout, stderr.Result);
    }

    public static int FreePort()
    {
        // Port 0 makes the OS pick a free port; the listener is stopped again so the caller can
        // bind to it.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Writes a settings file beside a program's executable, for its --settings option; disposing
    /// deletes it.
    /// </summary>
    public sealed class Settings : IDisposable
    {
        /// <summary>
        /// A new GUID in each name keeps settings files from different tests apart.
        /// </summary>
        public readonly string Name = "test-" + Guid.NewGuid().ToString("N");
        private readonly string m_path;

        public Settings(string folder, string json)
        {
            // "x" only serves to get the program's output directory.
            m_path = Path.Combine(Path.GetDirectoryName(Exe(folder, "x"))!, Name + ".settings.json");
            File.WriteAllText(m_path, json);
        }

        public void Dispose() => File.Delete(m_path);
    }

    /// <summary>
    /// Starts a stand-in server and waits for the line it prints once it listens; disposing stops it.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private readonly Process m_process;

        public Server(string exe, string arguments)
        {
            m_process = Process.Start(new ProcessStartInfo(exe, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Reading the first line blocks until the server reports that it is listening.
            m_process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            m_process.Kill(true);
            m_process.WaitForExit();
            m_process.Dispose();
        }
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "SYSARO.sln")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>
/// A fresh Hera stand-in in a folder of its own, made by the stand-in's command.
/// </summary>
sealed class HeraSite : IDisposable
{
    /// <summary>
    /// Each site gets a new uniquely named temporary folder.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("hera").FullName;
    public readonly Dictionary<string, string> Environment;

    public HeraSite(string verKey = "01001")
    {
        // REGISTRY_ROOT goes only to schema runs; the Hera program gets the folder through its
        // arguments.
        Environment = new() { ["REGISTRY_ROOT"] = Path.Combine(Folder, "registry") };
        Hera($"\"{Folder}\" --hera {verKey}");
    }

    public string Data => Path.Combine(Folder, "data");

    public string Database(string name) => Path.Combine(Data, name + ".mdb");

    public (int Code, string Out, string Err) Hera(string arguments)
    {
        var result = Programs.Run(Programs.Exe("stubs/Hera", "Hera"), arguments);
        // Any non-zero exit fails the test, with the program's standard error as the message.
        Assert.True(0 == result.Code, result.Err);
        return result;
    }

    public (int Code, string Out, string Err) Schema(string arguments, string? input = null)
        => Programs.Run(Programs.Exe("SYSARO.HzzoSchema", "SYSARO.HzzoSchema"), arguments, Environment, input);

    /// <summary>
    /// Installs every schema and enters the institution's values, as the site does after the install.
    /// </summary>
    public HeraSite Installed(int invoiceStartNumber = 1)
    {
        Assert.Contains("Instalira se shema SKZZ_03", Schema("--commit").Out);
        Hera($"set \"{Folder}\" POD_SIFRA=012345678 FSK_START={invoiceStartNumber}");
        return this;
    }

    public object? Scalar(string database, string sql)
    {
        // Pooling=False makes disposing the connection close the file, so later runs can replace
        // it and Dispose can delete the folder.
        using var db = new SqliteConnection($"Data Source={Database(database)};Pooling=False");
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Runs a statement through Scalar and discards its result.
    /// </summary>
    public void Execute(string database, string sql) => Scalar(database, sql);

    /// <summary>
    /// Deletes the folder and everything under it.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, true);
}
