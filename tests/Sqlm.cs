/*
 * Runs the built SQLM.dll through dotnet in a fresh temporary folder and returns the exit code,
 * stdout and stderr. Db appends a fixed login and host,port address for the local database, and
 * Sql sends SQL to psql with the same password taken from PGPASSWORD.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

// Starts the built program, as a user does, in a folder of its own.
static class Sqlm
{
    /// <summary>
    /// The port comes from PGPORT when it is set, and 5432 otherwise.
    /// </summary>
    public static readonly string Port = Environment.GetEnvironmentVariable("PGPORT") ?? "5432";

    public static string NewFolder(string model = "")
    {
        string dir = Directory.CreateTempSubdirectory("sqlm").FullName;
        // m.xml is always written, and is empty when no model is given.
        File.WriteAllText(Path.Combine(dir, "m.xml"), model);
        return dir;
    }

    static (int Code, string Out, string Err) Start(string file, string dir, string stdin, string[] args)
    {
        var psi = new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["PGPASSWORD"] = "sqlm";
        using var p = Process.Start(psi);
        p.StandardInput.Write(stdin);
        // Closing stdin lets a program that reads input to its end finish.
        p.StandardInput.Close();
        // Stderr is read asynchronously while stdout is read synchronously, so a child that fills
        // one pipe cannot block waiting for the other.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    public static (int Code, string Out, string Err) Run(string dir, string stdin, params string[] args)
    {
        return Start("dotnet", dir, stdin ?? "", args.Prepend(Path.Combine(AppContext.BaseDirectory, "SQLM.dll")).ToArray());
    }

    /// <summary>Runs a database command with the stand-in's login.</summary>
    public static (int Code, string Out, string Err) Db(string dir, params string[] args)
    {
        // The login is appended after the caller's arguments. Because "localhost,port" contains a
        // comma, it is used as the address as it is, with no interfaces file.
        return Run(dir, null, args.Concat(new[] { "-U", "sqlm", "-P", "sqlm", "-S", "localhost," + Port, "-D", "sqlm" }).ToArray());
    }

    /// <summary>Runs SQL on the stand-in's database through psql.</summary>
    public static void Sql(string sql)
    {
        // ON_ERROR_STOP=1 makes psql exit with a nonzero code at the first failing statement,
        // which is raised here as an exception.
        var r = Start("psql", Path.GetTempPath(), sql, new[] { "-q", "-h", "localhost", "-p", Port, "-U", "sqlm", "-d", "sqlm", "-v", "ON_ERROR_STOP=1" });
        if (r.Code != 0) throw new Exception(r.Err);
    }
}
