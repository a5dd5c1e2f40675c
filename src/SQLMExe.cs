/*
 * Command-line front end that turns switches into settings, checks them, opens the model input and
 * output streams, and then runs exactly one command against an XML model file, a live database, or
 * both. Main drives a fixed order: ParseArguments, the help check, CheckArguments, opening In,
 * attaching the log handler for -debug, opening Out, reading the optional config, then dispatch.
 * Commands that work only on a file model (doc, ddl, check, checkcase) never connect; the others
 * first go through OpenConnection, which sets Conn and the global case-sensitivity parameter. The
 * command methods share state through the instance fields and through the static
 * SQLModelConsole.Out and Handler, and the ShowProgress flag keeps the Progress handler from being
 * attached more than once. The exit code is -1 on any failure, otherwise the chosen command's
 * result or 0.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Threading;

using SQLModel.ODBCModel;
using System.IO;
using SQLModel.ODBCModel.SybaseASE;
using SQLModel.Base;

namespace SQLM
{
     
    /// <summary>
    /// Holds every parsed setting as a public field; Main creates one instance and drives it, and
    /// the Do methods read these fields instead of taking parameters, so they rely on Main having
    /// already set In, Out and, for database commands, Conn.
    /// </summary>
    class SQLMExe
    {
	    /// <summary>
	    /// Set only by OpenConnection, so it stays null for the file-only commands; DoDDL declares
	    /// a local of the same name that hides it.
	    /// </summary>
	    public DbConnection Conn;
	    public String Username;
	    public String Password;
        public String DSN;
        public String Database;
        public String Owner;
        public String Table;
        public String Format = "XML";
        public bool Debug = false;
        /// <summary>
        /// DoCheckCase compares this to "lower" ignoring case, so "lower" or "LOWER" passes true to
        /// CheckCase and any other value, such as "upper", passes false.
        /// </summary>
        public String Case = "lower";
        public bool Doc = false;
        public bool Check = false;
        public bool CheckDB = false;
        public bool CheckCase = false;
        public bool Extract = false;
        public bool Compare = false;
        public bool Upgrade = false;
        public bool Apply = false;
        public bool Generate = false;
        public bool Split = false;
        public bool DDL = false;
        public bool GetDDL = false;
        /// <summary>
        /// Filled from the argument after -getddl even when that argument starts with '-', and left
        /// null if -getddl is the last argument.
        /// </summary>
        public string GetDDLTarget = null;
        public bool ConvertTo = false;
        public string ToFormat;
        public bool IgnoreErrors = false;
        public String InputFile;
        /// <summary>
        /// Either a UTF-8 StreamReader on InputFile or Console.In; every command that reads a model
        /// reads it from here.
        /// </summary>
        public TextReader In;
        String interfacesFile;
        /// <summary>
        /// Lazily built on the first get unless -ini has set it; passed only to the AseMono
        /// connection.
        /// </summary>
        public String InterfacesFile
        {
			get {
				if (interfacesFile == null)
				{
					// If SYBASE is not set, GetEnvironmentVariable returns null and string
					// concatenation treats it as empty, giving the relative path "\ini\sql.ini".
					interfacesFile = System.Environment.GetEnvironmentVariable("SYBASE")
						+ "\\ini\\sql.ini";
				}
				return interfacesFile;
			}
				
            set { interfacesFile = value; }
        }
        /// <summary>
        /// CheckArguments accepts only "AseMono" and "ODBC", the two values OpenConnection knows
        /// how to build.
        /// </summary>
        public String Adapter = "AseMono";
        public String OutputDir;
        public String OutputFile;
        /// <summary>
        /// Either a StreamWriter on OutputFile or Console.Out; Main closes it after the command,
        /// including when it is the console.
        /// </summary>
        public TextWriter Out;
        public String ConfigFile = null;
        public HTMLConfig Config = null;
        public bool Help = false;
        public bool ShowProgress = false;
        
        /// <summary>
        /// One options object shared by every reader, writer and upgrader created here; ParseOption
        /// fills it from -option values and DoCompare sets Full before comparing.
        /// </summary>
        public UpgradeOptions options = new UpgradeOptions();

        /// <summary>
        /// Handler for SQLModelConsole log events; with -debug it prints every message to stdout
        /// whatever its level, otherwise PROGRESS goes to stdout, ERROR and WARNING go to stderr
        /// with a prefix, and any other level, such as DEBUG, is dropped.
        /// </summary>
        private    void Progress(LogEvent e)
        {
            if (Debug)
            {
                Console.Out.WriteLine(e.message);
            }
            else
            {
                if (e.level == LogLevel.PROGRESS )
                {
                    Console.Out.WriteLine(e.message);
                }
                else if (e.level == LogLevel.ERROR)
                {
                    Console.Error.WriteLine("ERROR: " + e.message);
                }
                else if (e.level == LogLevel.WARNING)
                {
                    Console.Error.WriteLine("WARNING: " + e.message);
                }
            }
        }

        /// <summary>
        /// Builds Conn for the chosen adapter, opening it read-write only when readwrite is true
        /// (Main passes true only for -apply), then checks the login's rights and reads the
        /// server's case sensitivity; failures come out as exceptions that Main catches, since the
        /// method itself returns true at its only return.
        /// </summary>
        bool OpenConnection(bool readwrite)
        {
            if (Adapter == "AseMono")
            {
                AseMonoConnection c = new AseMonoConnection(DSN, Username, Password, Database, "SQLM",readwrite,InterfacesFile);
                // Selects the requested database on the new AseMono connection before it is
                // stored; the ODBC connection receives Database through its constructor instead.
                c.ChangeDatabase(Database, false);

                Conn = c;

            }
            else if (Adapter == "ODBC")
            {
                Conn = new DsnConnection(DSN, Username, Password,Database, "SQLM", readwrite);
            }


            // Check instance run as DBO
            if (!ASEModelReader.RunAsDBO(Conn))
            {
               // A missing DBO role only logs a warning; the run continues and later statements
               // may fail on permissions.
               SQLModelConsole.WriteLog(LogLevel.WARNING,"Warning:Login " + Username+ " is not DBO on database " +Database+". You need a DBO login");
            }


            // Check case sensitivity.
            Parameters.IgnoreCase = ASEModelReader.ServerIgnoresCase(Conn);
            
            return true;
        }

        /// <summary>
        /// Reads the model from In, compares it with the live database and writes the comparison as
        /// XML to Out; CompareModel fills the comparison through the ref argument.
        /// </summary>
        void DoCompare()
        {
            // Read model from file
            XMLModelReader reader = new XMLModelReader();
            // Only standard input needs this; a file is read through the StreamReader opened in
            // Main, which consumes a leading byte order mark itself.
            if (InputFile == null)
                CleanStdin(); // Skip leading byte order mark chars
            Model m = reader.Read(In);

            // Without -T the comparison covers the whole model (Full = true); with -T it is the
            // simple comparison.
            if (Table == null)
            {
                SQLModelConsole.WriteLog(LogLevel.DEBUG, "Full comparison option selected");
                options.Full = true;
            }
            else
            {
                SQLModelConsole.WriteLog(LogLevel.DEBUG, "Simple comparison option selected");
                options.Full = false;
            }

            // Compare with the live database
            ModelComparison comparison = null;
            ODBCModelUpgrader upgrader = ODBCModelUpgrader.ModelUpgrader(Conn, options);
            upgrader.CompareModel(Database, m, ref comparison);
            // Relies on CompareModel having assigned comparison; if it stayed null this call
            // throws and Main reports the exception and returns -1.
            comparison.XmlComparison(Out);
        }

        /// <summary>
        /// Checks the live database against the model read from In; the checker writes through
        /// SQLModelConsole, so its output is redirected to Out first.
        /// </summary>
        void DoCheckDB()
        {
            // Read model from file
            XMLModelReader reader = new XMLModelReader();
            if (InputFile == null)
                CleanStdin(); // Skip leading byte order mark chars
            Model m = reader.Read(In);

            ASEModelChecker checker = new ASEModelChecker(Conn, Database);
            SQLModelConsole.Out = Out;
            checker.Check(m);
        }

        /// <summary>
        /// Produces the upgrade script instead of changing the database: the connection is marked
        /// read-only and SQLModelConsole.Out points at Out so the script lands in the output file
        /// or on stdout; the upgrader's ReturnCode becomes the exit code.
        /// </summary>
        int DoGenerate()
        {
            Conn.Readonly = true;
            SQLModelConsole.Out = Out;

            // Read model from file
            XMLModelReader reader = new XMLModelReader();
            if (InputFile == null)
                CleanStdin(); // Skip leading byte order mark chars
            Model m = reader.Read(In);

            // Produce the upgrade script
            ODBCModelUpgrader upgrader = ODBCModelUpgrader.ModelUpgrader(Conn, options);
            ModelComparison comparison = null;
            upgrader.UpgradeModel(Database, m, ref comparison);
            return upgrader.ReturnCode;
        }

        /// <summary>
        /// Upgrades the live database directly over a writable connection, copying -ignore into the
        /// upgrader; SQLModelConsole.Out is left at the console set by Main, and the upgrader's
        /// ReturnCode becomes the exit code.
        /// </summary>
        int DoApply()
        {
            Conn.Readonly = false;

            // Read model from file
            XMLModelReader reader = new XMLModelReader();
            if (InputFile == null)
                CleanStdin(); // Skip leading byte order mark chars
            // Attaches Progress so messages are visible during the upgrade; the flag check keeps a
            // second subscription, which would print each message twice, from happening when
            // -debug or -output already attached it.
            if (!ShowProgress)
            {
                SQLModelConsole.Handler += new ConsoleEventHandler(Progress);
                ShowProgress = true;
            }
            Model m = reader.Read(In);

            // Upgrade the database directly
            ODBCModelUpgrader upgrader = ODBCModelUpgrader.ModelUpgrader(Conn, options);
            upgrader.IgnoreErrors = IgnoreErrors;
            ModelComparison comparison = null;
            upgrader.UpgradeModel(Database, m, ref comparison);
            return upgrader.ReturnCode;
        }

        /// <summary>
        /// Writes the CREATE statements for the model read from In to Out without contacting a
        /// server; the local Conn hides the field, which is null here because file-only commands
        /// never call OpenConnection.
        /// </summary>
        void DoDDL()
        {
            XMLModelReader reader = new XMLModelReader();
            if (InputFile == null)
                CleanStdin(); // Skip leading byte order mark chars
            Model m = reader.Read(In);

            SQLModelConsole.Out = Out;
            
            // Create a false connection with adapter value ASE
            DbConnection Conn = new DsnConnection(null, false);
            // Set by hand because nothing is queried from a server on this connection.
            Conn.ProductName = "Sybase ASE"; 

            ODBCModelWriter writer = ODBCModelWriter.ModelWriter(Conn, options);
            writer.CreateModel(m);
        }

        /// <summary>
        /// Reads one object, named by GetDDLTarget, from the live database and writes its DDL to
        /// Out through SQLModelConsole; the connection is set read-only first.
        /// </summary>
        void DoGetDDL()
        {
            SQLModelConsole.Out = Out;
       
            Conn.Readonly = true;
            // Extract Object description from real server
            ODBCModelReader reader = ODBCModelReader.ModelReader(Conn, Database, options);

            DatabaseObject obj = reader.ReadObject(GetDDLTarget);

            // Create SQL statement
            ODBCModelWriter writer = ODBCModelWriter.ModelWriter(Conn, options);

            writer.CreateObject(obj);
        }
        /// <summary>
        /// Turns the model read from In into HTML documentation, with Config coming from -config or
        /// left null; progress messages are attached before reading so reading and writing are both
        /// reported.
        /// </summary>
        void DoDoc()
        {
            // Read model from file
            XMLModelReader reader = new XMLModelReader();
            if (InputFile == null)
                CleanStdin(); // Skip leading byte order mark chars
            if (!ShowProgress)
            {
                SQLModelConsole.Handler += new ConsoleEventHandler(Progress);
                ShowProgress = true;
            }
            Model m = reader.Read(In);
            // Bind is called before the model is used here, as in DoCheck and DoCheckCase; DoDDL
            // and the database commands do not call it.
            m.Bind();

            // Write the documentation
            HTMLModelWriter docWriter = new HTMLModelWriter();
            docWriter.Config = Config;

            // An empty -outputdir is treated like no value, leaving the writer's own OutputPath
            // unchanged.
            if (OutputDir != null && OutputDir != "")
            {
                docWriter.OutputPath = OutputDir;
            }

            docWriter.Write(m);
        }

        /// <summary>
        /// Checks a file model for inconsistencies; results appear only as log messages, which is
        /// why Progress is attached before anything is read.
        /// </summary>
        void DoCheck()
        {
            if (!ShowProgress)
            {
                SQLModelConsole.Handler += new ConsoleEventHandler(Progress);
                ShowProgress = true;
            }
            // Read model from file
            XMLModelReader reader = new XMLModelReader();
            if (InputFile == null)
                CleanStdin(); // Skip leading byte order mark chars
            Model m = reader.Read(In);
            m.Bind();
            m.Check();
        }

        /// <summary>
        /// Checks name casing in the file model and returns the number of errors as the process
        /// exit code, so a model with 3 badly cased names makes the run exit with 3.
        /// </summary>
        int DoCheckCase()
        {
            if (!ShowProgress)
            {
                    SQLModelConsole.Handler += new ConsoleEventHandler(Progress);
                    ShowProgress = true;
            }
            // Read model from file
            XMLModelReader reader = new XMLModelReader();
            if (InputFile == null)
                CleanStdin(); // Skip leading byte order mark chars
            Model m = reader.Read(In);
            m.Bind();
           
            m.CheckCase(Case.ToLower() == "lower");
            // Logged at ERROR level, so the summary goes to stderr with the "ERROR: " prefix even
            // when 0 errors are found.
            SQLModelConsole.WriteLog(LogLevel.ERROR, "Check complete. " + m.ErrorCount + " errors found");
            return m.ErrorCount;
        }
        /// <summary>
        /// Extracts either a single table (-T) into a new Model named after Database, or the whole
        /// database, and writes it as XML to Out or, with -split, to separate files; returns -1
        /// when the table cannot be read, otherwise 0.
        /// </summary>
        int DoExtract()
        {
            ODBCModelReader reader = ODBCModelReader.ModelReader(Conn, Database, options);
            XMLModelWriter writer = new XMLModelWriter();
            Model m = null;
            if (Table != null)
            {
                m = new Model(Database);
                // Owner is null unless -O was given, and is passed on as it is.
                Table t = reader.ReadTable(Table, Owner);
                if (t == null)
                {
                    // The error goes both into the output stream and to the log, so a redirected
                    // output file also shows why it holds no model.
                    Out.WriteLine("ERROR:Could not read table " + Table);
                    SQLModelConsole.WriteLog(LogLevel.ERROR, "Could not read table " + Table);
                    return -1;
                }
                m.LocalTables.Add(t);
            }
            else
            {
                m = reader.ReadModel();
            }
            
            if (!Split)
            {
                writer.WriteModel(m, Out);
            }
            else
            {
                // Out is not written in this branch; Main still closes it afterwards.
                writer.WriteModelToFiles(m);
            }
            return 0;
        }

        // True when the argument after index i exists and is not itself a switch
        static bool HasValue(string[] args, int i)
        {
            // Example: for args { "-D", "-T", "x" } and i = 0 the next argument "-T" starts with
            // '-', so -D takes no value and Database stays null; a value that itself starts with
            // '-' or '/' can never be given to a switch that uses this test.
            return i + 1 < args.Length
                && !args[i + 1].StartsWith("-")
                && !args[i + 1].StartsWith("/");
        }

        /// <summary>
        /// Matches the value ignoring case; IdxPreXfer and IdxPostXfer set the same flag, so
        /// whichever comes last wins, and an unknown value only warns without stopping the run.
        /// </summary>
        void ParseOption(string option)
        {
            switch (option.ToLower())
            {
                case "notrig":
                    options.NoTriggers = true;
                    break;
                case "idxpostxfer":
                    options.IdxPostXfer = true;
                    break;
                case "idxprexfer":
                    options.IdxPostXfer = false;
                    break;
                case "data":
                    options.ExtractData = true;
                    break;
                case "usedb":
                    options.UseDatabase = true;
                    break;
                default:
                    Console.WriteLine("WARNING: Unknown option '" + option + "'");
                    break;
            }
        }

        /// <summary>
        /// Walks the arguments once, setting flags and storing values; a switch's value is consumed
        /// with ++i, while any other token without a leading '-' or '/' is skipped silently, and a
        /// repeated switch simply overwrites the earlier value. Returns false at the first unknown
        /// switch, and Main then shows the syntax and exits with -1.
        /// </summary>
        bool ParseArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-") && !args[i].StartsWith("/"))
                    continue;

                // Removes only one prefix character and upper-cases the rest, so "-Debug" and
                // "/DEBUG" both match but "--debug" becomes "-DEBUG" and is rejected.
                string param = args[i].Substring(1).ToUpper();
                switch (param)
                {
                    case "A":
                    case "ADAPTER":
                        Adapter = args[++i];
                        break;
                    case "APPLY":
                        Apply = true;
                        break;
                    case "CHECK":
                        Check = true;
                        break;
                    case "CHECKDB":
                        CheckDB = true;
                        break;
                    case "CHECKCASE":
                        CheckCase = true;
                        if (HasValue(args, i))
                            Case = args[++i];
                        break;
                    case "COMPARE":
                        Compare = true;
                        break;
                    case "CONVERTTO":
                        ConvertTo = true;
                        if (HasValue(args, i))
                            ToFormat = args[++i];
                        break;
                    case "CONFIG":
                        if (HasValue(args, i))
                            ConfigFile = args[++i];
                        break;
                    case "D":
                    case "DATABASE":
                        if (HasValue(args, i))
                            Database = args[++i];
                        break;
                    case "DDL":
                        DDL = true;
                        break;
                    case "DEBUG":
                        Debug = true;
                        break;
                    case "DOC":
                        Doc = true;
                        break;
                    case "EXTRACT":
                        Extract = true;
                        break;
                    case "FORMAT":
                        if (HasValue(args, i))
                            Format = args[++i];
                        break;
                    case "GENERATE":
                        Generate = true;
                        break;
                    case "GETDDL":
                        GetDDL = true;
                        if (i + 1 < args.Length)
                            GetDDLTarget = args[++i];
                        break;
                    case "?":
                    case "H":
                    case "HELP":
                        Help = true;
                        break;
                    case "I":
                    case "INPUT":
                        if (i + 1 < args.Length)
                            InputFile = args[++i];
                        break;
                    case "INI":
                        InterfacesFile = args[++i];
                        break;
                    case "OPTION":
                        if (i + 1 < args.Length)
                            ParseOption(args[i + 1]);
                        break;
                    case "OUT":
                    case "OUTPUT":
                        if (i + 1 < args.Length)
                            OutputFile = args[++i];
                        break;
                    case "OUTPUTDIR":
                        if (i + 1 < args.Length)
                            OutputDir = args[++i];
                        break;
                    case "OWNER":
                    case "O":
                        if (HasValue(args, i))
                            Owner = args[++i];
                        break;
                    case "PASSWORD":
                    case "P":
                        if (i + 1 < args.Length)
                            Password = args[++i];
                        break;
                    case "SERVER":
                    case "S":
                        if (i + 1 < args.Length)
                            DSN = args[++i];
                        break;
                    case "SPLIT":
                        Split = true;
                        break;
                    case "TABLE":
                    case "T":
                        if (HasValue(args, i))
                            Table = args[++i];
                        break;
                    case "UPGRADE":
                        Upgrade = true;
                        break;
                    case "U":
                    case "USER":
                        if (HasValue(args, i))
                            Username = args[++i];
                        break;
                    case "IGNORE":
                        IgnoreErrors = true;
                        break;
                    default:
                        Console.WriteLine("ERROR: Unknown parameter " + args[i]);
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Validates the combination of switches: file-only commands return true before any other
        /// check, -convertTo passes only with the exact, case-sensitive format "ERX", and for
        /// everything else all problems are reported together before returning, so one run lists
        /// every missing setting.
        /// </summary>
        bool CheckArguments()
        {
            bool valid = true;

            // File-only commands need no connection
            if (Doc || DDL || Check || CheckCase)
                return true;

            if (ConvertTo)
            {
                if (ToFormat == "ERX")
                    return true;
                Console.WriteLine("ERROR: Invalid export format");
                return false;
            }

            // OpenConnection only builds a connection for "AseMono" and "ODBC".
            if (Adapter != "AseMono" && Adapter != "ODBC")
            {
                Console.WriteLine("ERROR: Invalid version for Adapter: " + Adapter + ". Valid values are SybaseADO and ODBC");
                valid = false;
            }
            if (Username == null)
            {
                Console.WriteLine("ERROR: Username (-user) mandatory unless -doc is used");
                valid = false;
            }
            if (Password == null)
            {
                Console.WriteLine("ERROR: Password (-password) mandatory unless -doc is used");
                valid = false;
            }
            if (DSN == null)
            {
                Console.WriteLine("ERROR: DSN (-server) mandatory unless -doc is used");
                valid = false;
            }
            if (Database == null)
            {
                Console.WriteLine("ERROR: Database (-database) mandatory unless -doc is used");
                valid = false;
            }
            // At least one database command must be chosen, and -upgrade additionally needs -apply
            // or -generate, checked just below.
            if (!CheckDB && !Extract && !Compare && !Upgrade && !GetDDL)
            {
                Console.WriteLine("ERROR: Missing '-extract', '-compare' or '-upgrade'");
                valid = false;
            }
            if (Upgrade && !Apply && !Generate)
            {
                Console.WriteLine("ERROR: Missing '-apply' or '-generate' since '-upgrade' is used");
                valid = false;
            }
            return valid;
        }

        /// <summary>
        /// Prints the usage text; the version comes from the loaded assembly named "SQLM" and stays
        /// empty if no such assembly is found.
        /// </summary>
        void ShowSyntax()
        {
            string version = "";
            foreach (Assembly assembly in Thread.GetDomain().GetAssemblies())
            {
                if (assembly.GetName().Name == "SQLM")
                {
                    version = assembly.GetName().Version.ToString();
                }
            }
            Console.WriteLine("SQLM " + version + " - (C) 2001-2009, http://sourceforge.net/projects/sqlm/");
            Console.WriteLine("Command related options");
            Console.WriteLine(" -adapter {AseMono|ODBC}       specifies which connectivity to use");
            Console.WriteLine(" -check                        looks for inconsistencies in a file model");
            Console.WriteLine(" -checkcase lower|upper        looks for name casing compliance ");
            Console.WriteLine(" -checkdb                      looks for inconsistencies in a database ");
            Console.WriteLine("                               in front of an XML model (i.e. FK/PK) ");
            Console.WriteLine(" -compare                      compares a file model with a live database");
            Console.WriteLine(" -config filename              specifies a configuration file to use");
            Console.WriteLine(" -convertTo fileFormat         converts an XML model to a file format");
            Console.WriteLine(" -ddl                          generates the DDL from a file model");
            Console.WriteLine(" -debug                        produces a trace of executed actions");
            Console.WriteLine(" -doc [-outputdir dirname]     generates HTML documentation from a file model");
            Console.WriteLine("                               if specified, writes to the directory dirname");
            Console.WriteLine(" -extract [-split]             extracts model from the database");
            Console.WriteLine("                               with -split, generates one file per table");
            Console.WriteLine(" -getddl objname               extracts the DDL of the specified object");
            Console.WriteLine(" -help                         produces this help message");
            Console.WriteLine(" -ignore                       continue upon errors");
            Console.WriteLine(" -upgrade {-apply | -generate} upgrades a live database from a file model");
            Console.WriteLine("                               -apply    upgrades the database directly");
            Console.WriteLine("                               -generate produces the sql upgrade script");
            Console.WriteLine("Options ");
            Console.WriteLine(" -option NoTrig                will not attempt to preserve triggers");
            Console.WriteLine(" -option IdxPreXfer            creates indexes before data transfer (default)");
            Console.WriteLine(" -option IdxPostXfer           creates indexes after data transfer");
            Console.WriteLine(" -option Data                  to extract table data into the XML file");
            Console.WriteLine(" -option UseDB                 generates the 'use dbname' statement");
            Console.WriteLine();
            Console.WriteLine("Database related options");
            Console.WriteLine(" -U username                   login to use to connect to the database");
            Console.WriteLine(" -P password                   password associated with the login");
            Console.WriteLine(" -S DSN                        Dataserver name or hostname,port");
            Console.WriteLine(" -D database                   database to operate in");
            Console.WriteLine(" -O owner                      object owner (e.g. dbo)");
            Console.WriteLine(" -T table                      table to work on (optional)");
            Console.WriteLine(" -ini filename                 SQL.INI file to use");
            Console.WriteLine();
            Console.WriteLine("File related options");
            Console.WriteLine(" -input filename               specifies an input source file for a model");
            Console.WriteLine("                               uses standard input otherwise");
            Console.WriteLine(" -output filename              specifies an output source file for a model");
            Console.WriteLine("                               uses standard output otherwise");
        }

        // Skip byte order mark characters at the start of standard input
        static void CleanStdin()
        {
            int c = Console.In.Peek();
            // Only these code points are skipped (a UTF-8 byte order mark read as UTF-8 or as
            // code page 850), and only at the very start of standard input. The loop stops at
            // the first other character, or at end of input, where Peek returns -1.
            while (c == 65279 || c == 180 || c == 9559 || c == 9488)
            {
                Console.In.Read();
                c = Console.In.Peek();
            }
        }

        /// <summary>
        /// Writes the exception's message, each entry of its Data dictionary and its stack trace to
        /// standard output.
        /// </summary>
        static void dumpException(Exception e)
        {
            Console.WriteLine("Caught exception: " + e.Message);
            foreach (object key in e.Data.Keys)
            {
                Console.WriteLine("Key:" + key.ToString() + ", value:" + e.Data[key].ToString());
            }
            Console.WriteLine("Stack trace:" + e.StackTrace);
        }

        /// <summary>
        /// Exit codes: -1 for bad arguments, unopenable files or any exception, 0 for -help,
        /// otherwise the command's result (error count for -checkcase, 0 or -1 for -extract, the
        /// upgrader's ReturnCode for -generate and -apply) or 0 for commands that return nothing.
        /// </summary>
        static int Main(string[] args)
        {
            int result = 0;
            bool readwrite = false;
            SQLMExe exe = new SQLMExe();
            try
            {
                if (!exe.ParseArguments(args))
                {
                    exe.ShowSyntax();
                    return -1;
                }
                if (exe.Help)
                {
                    exe.ShowSyntax();
                    return 0;
                }
                // Runs after the help check so -help works without credentials or a command.
                if (!exe.CheckArguments())
                {
                    exe.ShowSyntax();
                    return -1;
                }

                // Commands that produce their results through SQLModelConsole start with the
                // console as target; DoCheckDB, DoGenerate, DoDDL and DoGetDDL redirect it to Out.
                SQLModelConsole.Out = Console.Out;

                // Open input
                if (exe.InputFile != null)
                {
                    SQLModelConsole.WriteLog(LogLevel.DEBUG, "Opening " + exe.InputFile);
                    try
                    {
                        // The input is opened before any connection, so a missing file ends the
                        // run with -1 before the database is touched.
                        exe.In = new StreamReader(exe.InputFile, Encoding.UTF8);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("ERROR:Could not open file " + exe.InputFile);
                        SQLModelConsole.WriteLog(LogLevel.DEBUG, "Details:" + ex.ToString());
                        return -1;
                    }
                }
                else
                {
                    SQLModelConsole.WriteLog(LogLevel.DEBUG, "Will read from standard input");
                    exe.In = Console.In;
                }

                // The DEBUG messages about opening the input are logged before Progress is
                // attached here, so they have no handler to print them.
                if (exe.Debug)
                {
                    SQLModelConsole.Handler += new ConsoleEventHandler(exe.Progress);
                    exe.ShowProgress = true;
                }

                // Open output
                if (exe.OutputFile != null)
                {
                    try
                    {
                        // Any existing file is overwritten (append is false), and output uses the
                        // system default encoding while file input is read as UTF-8.
                        exe.Out = new StreamWriter(exe.OutputFile, false, Encoding.Default);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("ERROR:Could not open file " + exe.OutputFile);
                        SQLModelConsole.WriteLog(LogLevel.DEBUG, "Details:" + ex.ToString());
                        return -1;
                    }
                    // With output going to a file, log messages are sent to the console so they do
                    // not mix with the model written to the file.
                    if (!exe.ShowProgress)
                    {
                        SQLModelConsole.Handler += new ConsoleEventHandler(exe.Progress);
                        exe.ShowProgress = true;
                    }
                }
                else
                {
                    exe.Out = Console.Out;
                }

                if (exe.ConfigFile != null)
                {
                    XMLConfigReader configReader = new XMLConfigReader();
                    configReader.Read(exe.ConfigFile);
                    exe.Config = configReader.HTMLConfig;
                    SQLModelConsole.WriteLog(LogLevel.DEBUG, exe.Config.ToString());
                }

                // Only one command runs: the first set flag wins in the order doc, ddl, check,
                // checkcase, so "-doc -check" produces only documentation.
                if (exe.Doc)
                {
                    exe.DoDoc();
                }
                else if (exe.DDL)
                {
                    exe.DoDDL();
                }
                else if (exe.Check)
                {
                    exe.DoCheck();
                }
                else if (exe.CheckCase)
                {
                    result = exe.DoCheckCase();
                }
                else
                {
                    // Only -apply opens a writable connection; -generate, -extract and the other
                    // database commands connect read-only.
                    if (exe.Apply)
                    {
                        readwrite = true;
                    }
                    if (!exe.OpenConnection(readwrite))
                    {
                        exe.Out.Close();
                        return -1;
                    }

                    // Database commands follow the same first-flag-wins rule in the order extract,
                    // compare, upgrade, checkdb, getddl.
                    if (exe.Extract)
                    {
                        result = exe.DoExtract();
                    }
                    else if (exe.Compare)
                    {
                        exe.DoCompare();
                    }
                    else if (exe.Upgrade)
                    {
                        // When both -generate and -apply are given, only the script is generated
                        // and the database is left unchanged.
                        if (exe.Generate)
                        {
                            result = exe.DoGenerate();
                        }
                        else if (exe.Apply)
                        {
                            result = exe.DoApply();
                        }
                    }
                    else if (exe.CheckDB)
                    {
                        exe.DoCheckDB();
                    }
                    else if (exe.GetDDL)
                    {
                        exe.DoGetDDL();
                    }
                }
                // Closing flushes the output file; when Out is Console.Out the console writer is
                // closed as well.
                exe.Out.Close();
            }
            catch (Exception ex)
            {
                // Any exception from any command ends the run with exit code -1. What was
                // already written to the output is flushed and the file closed.
                dumpException(ex);
                // Out is still null if the exception came before the output was opened.
                if (exe.Out != null)
                    exe.Out.Close();
                return -1;
            }
            return result;
        }

   }
       
}
