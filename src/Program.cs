/*
 * Runs one or more simulation scripts in turn from the command line and logs their outcome. Main
 * reads option flags and opens a log beside the input file. It then builds a list of script paths,
 * either from a single .sdml or .afs file or from the lines of a .s batch file, starts the first
 * run and waits until FScriptCount reaches the list length. Each run is started by
 * startNextSimulation and then polled by a timer calling OnTimedEvent, which prints the simulated
 * date and, when a run ends, moves on to the next script. The static fields are the state shared
 * by Main's wait loop, the starter and the timer callback.
 */
using System;
using System.IO;
using System.Timers;
using System.Collections.Generic;
using System.Reflection;
using PIEngineInt;

namespace AusCmd
{
    class Program
    {
        /// <summary>
        /// Its Elapsed handler polls the current simulation; the interval is set to 500 ms before
        /// each run.
        /// </summary>
        protected static System.Timers.Timer FTimer;
        /// <summary>
        /// Ordered script paths; FScriptCount indexes the script now running, and Main's wait loop
        /// ends once the count equals the list length.
        /// </summary>
        protected static List<string> FFileList;
        protected static int FScriptCount = 0;
        /// <summary>
        /// Replaced by a new engine instance for each script.
        /// </summary>
        protected static TCMPSimBase simulation = null;
        /// <summary>
        /// Stops startNextSimulation from starting a second run while one is active; the timer
        /// clears it when a run ends.
        /// </summary>
        protected static bool FSimRunning;
        protected static StreamWriter FLogWriter;
        protected static string FLogDir;
        protected static bool FShowProgress;
        protected static bool FDoTrace;
        protected static bool FFullMsgs;
        /// <summary>
        /// In non-verbose mode, makes the "Start" line print only once per script.
        /// </summary>
        protected static bool FAtStart;
        protected static bool FUseDotNetEngine;
        /// <summary>
        /// Ticks at the start of the whole batch, so the time printed after each script is
        /// cumulative, not per script.
        /// </summary>
        protected static long FStartRun;

        [STAThread]
        static void Main(string[] args)
        {
            char DirSep = Path.DirectorySeparatorChar;
            if (args.Length > 0)
            {
                string inpfile = "";
                string scrfile = "";
                string sfile = args[0];
                FShowProgress = false;
                FDoTrace = false;
                FFullMsgs = false;
                FUseDotNetEngine = false;
                // Options are scanned only with two or more arguments; a single argument is taken
                // as the file itself.
                if (args.Length > 1)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i][0] == '-')
                        {
                            // Each flag letter is matched anywhere in the argument, so a combined
                            // "-vd" sets both progress and the .net engine.
                            if (args[i].Contains("v"))
                                FShowProgress = true;
                            if (args[i].Contains("t"))
                                FDoTrace = true;
                            // "-T" turns on tracing as well as full message detail.
                            if (args[i].Contains("T"))
                            {
                                FDoTrace = true;
                                FFullMsgs = true;
                            }
                            if (args[i].Contains("d"))
                                FUseDotNetEngine = true;
                        }
                    }
                    // The last argument is always the file, whatever precedes it.
                    sfile = args[args.Length - 1];
                }
                string ExecDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                // Logs go in the input file's directory, falling back to the executable's
                // directory if that directory does not exist; e.g. runs/batch.s logs to
                // runs/batch.log.
                FLogDir = Path.GetDirectoryName(Path.GetFullPath(sfile));
                if (FLogDir.Length > 0)
                    Directory.CreateDirectory(FLogDir);
                if (!Directory.Exists(FLogDir))
                    FLogDir = ExecDir;
                FLogWriter = new StreamWriter(Path.Combine(FLogDir, Path.GetFileNameWithoutExtension(sfile)) + ".log");
                if (!File.Exists(sfile))
                {
                    Console.WriteLine("Cannot find " + sfile);
                    FLogWriter.WriteLine("Cannot find " + sfile);

                } else {
                    // Any extension other than .sdml, .afs or .s leaves both names empty, so the
                    // file is reported as invalid below.
                    if (Path.GetExtension(sfile).ToLower() == ".sdml" || Path.GetExtension(sfile).ToLower() == ".afs")
                    {
                        inpfile = sfile;
                    }
                    if (Path.GetExtension(sfile).ToLower() == ".s")
                    {
                        scrfile = sfile;
                    }
                    FTimer = new System.Timers.Timer();
                    FTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                    FLogWriter.WriteLine("Log - " + DateTime.Now.ToString());
                    FFileList = new List<string>();
                    if (scrfile.Length > 1 && File.Exists(scrfile))
                    {
                        StreamReader Scrf = new StreamReader(scrfile);
                        inpfile = Scrf.ReadLine();
                        // Reading stops at end of file or at the first line of one character or
                        // fewer, so a blank line ends the batch list.
                        while (inpfile != null && inpfile.Length > 1)
                        {
                            // Each line is tried as given and then relative to the executable
                            // directory; a line found in neither place is reported and skipped.
                            if (File.Exists(inpfile))
                                FFileList.Add(inpfile);
                            else if (File.Exists(Path.Combine(ExecDir, inpfile)))
                            {
                                inpfile = Path.Combine(ExecDir, inpfile);
                                FFileList.Add(inpfile);
                            } else
                            {
                                FLogWriter.WriteLine("Cannot find " + inpfile + " or " + ExecDir + DirSep + inpfile);
                                Console.WriteLine("Cannot find " + inpfile + " or " + ExecDir + DirSep + inpfile);
                            }
                            inpfile = Scrf.ReadLine();
                        }
                        Scrf.Close();
                    }
                    else if (inpfile.Length > 0 && File.Exists(inpfile))
                    {
                        FFileList.Add(inpfile);
                    }
                    else
                    {
                        FLogWriter.WriteLine("Invalid file " + sfile);
                        Console.WriteLine("Invalid file " + sfile);
                    }
                    if (FFileList.Count > 0)
                    {
                        if (FUseDotNetEngine)
                            Console.WriteLine("Using .net engine");
                        else
                            Console.WriteLine("Using Win32 engine");
                        FStartRun = DateTime.Now.Ticks;
                        startNextSimulation();
                        // Runs advance only through timer callbacks, so Main polls once a second;
                        // the loop ends when every script has been handled or a fatal error sets
                        // the count to the list length.
                        while (FScriptCount < FFileList.Count)
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                        // Keeps the timer referenced until the wait loop has finished.
                        GC.KeepAlive(FTimer);
                    }
                    else
                        Console.WriteLine("No scripts to run in the " + sfile + " file!");
                }
                FLogWriter.WriteLine("Done - " + DateTime.Now.ToString());
                FLogWriter.Close();
            }
            else
                showUseage();
        }

        private static void showUseage()
        {
            Console.WriteLine("Useage: AusCmd.exe [options] batchOrSDMLfile\r\nWhere [options] are:\r\n\r\n   -v : to view progress\r\n   -d : use .net engine\r\n   -t : to create trace file\r\n   -T : to create trace file with full msg details (large!)\r\n\r\nfor batch processing use .s extension on a file containing a list of sdml files\r\nfor single SDML file use .sdml extension\r\nfor single AusFarm file use .afs extension\r\n\r\n  Example:  auscmd -vd example.sdml");
        }


        private static void startNextSimulation()
        {
            // Once the index passes the end of the list, nothing is started and Main's wait loop
            // can exit.
            if (FScriptCount < FFileList.Count)
            {
                string fname = FFileList[FScriptCount];
                string inpstr = readSDMLScript(fname);
                // Text of 100 characters or fewer, which includes a missing or unreadable file
                // returned as empty, is treated as invalid; if a run is already active, nothing
                // happens.
                if (!FSimRunning && inpstr.Length > 100)
                {
                    if (FUseDotNetEngine)
                        simulation = new TCMPSimDotNet();
                    else
                        simulation = new TCMPSimulation();
                    double stage_start = 0;
                    double stage_end = 0;
                    // Per-script logs are named after the script, e.g. farm.sdml gives
                    // farm_errors.log and farm_trace.log in FLogDir.
                    simulation.configLog(Path.Combine(FLogDir, Path.GetFileNameWithoutExtension(fname)) + "_errors.log", true);
                    simulation.configTracing(Path.Combine(FLogDir, Path.GetFileNameWithoutExtension(fname)) + "_trace.log", FDoTrace, FDoTrace, FFullMsgs, FDoTrace, false, stage_start, stage_end);
                    FTimer.Interval = 500;
                    FAtStart = true;
                    try
                    {
                        simulation.beginProcessing(inpstr, false);

                        // Start timer
                        FTimer.Enabled = true;
                        FSimRunning = simulation.Running;
                    }
                    catch (Exception simex)
                    {
                        Console.WriteLine("Exception caught in AusCmd.exe:startNextSimulation() " + simex.Message);
                        // A script whose start throws is skipped by moving to the next one
                        // recursively; consecutive failures deepen the recursion.
                        FScriptCount++;
                        startNextSimulation();
                    }
                }
                else if (inpstr.Length <= 100)
                {
                    FLogWriter.WriteLine("Invalid file " + fname);
                    Console.WriteLine("Invalid file " + fname);
                    FScriptCount++;
                    startNextSimulation();
                }
            }
        }


        /// <summary>
        /// Returns the whole file text, or an empty string if the file is missing or reading fails;
        /// the length check in startNextSimulation then rejects it.
        /// </summary>
        private static string readSDMLScript(string fileName)
        {
            string inpstr = "";
            if (File.Exists(fileName))
            {
                try
                {
                    StreamReader SR = new StreamReader(fileName);
                    inpstr = SR.ReadToEnd();
                    SR.Close();
                }
                catch (Exception)
                {
                    // an unreadable script is left empty, and so is reported as an invalid file
                }
            }
            return inpstr;
        }

        // Specify what you want to happen when the Elapsed event is raised.
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Starts at zero ticks; if getProcessingTime leaves it unset, the date is not printed.
            DateTime dt = new DateTime();
            int procState = simulation.getProcessingTime(ref dt);
            if (procState == 0)
            {
                // The date is shown only when the returned state is 0 and a date has been set.
                if (dt.Ticks != 0)
                {
                    if (FShowProgress)
                        Console.Write(" {0, 2}-{1, 2:d2}/{2, 2:d2}/{3, 4:d4}\r", FScriptCount + 1, dt.Day, dt.Month, dt.Year);
                    else
                    {
                        if (FAtStart)
                        {
                            Console.Write("Start: {0, 2}-{1, 2:d2}/{2, 2:d2}/{3, 4:d4}\n", FScriptCount + 1, dt.Day, dt.Month, dt.Year);
                            FAtStart = false;
                        }
                    }
                }
            }
            // Each of these three states ends the run: polling stops and FSimRunning is cleared so
            // the next script can start.
            if (procState == (int)TCMPSimBase.ProcessingStates.PS_Completed
                || procState == (int)TCMPSimBase.ProcessingStates.PS_MaxTime
                || procState == (int)TCMPSimBase.ProcessingStates.PS_Fatal)
            {
                FSimRunning = false;
                FTimer.Enabled = false;
                if (procState == (int)TCMPSimBase.ProcessingStates.PS_Completed
                    || procState == (int)TCMPSimBase.ProcessingStates.PS_MaxTime)
                {
                    if (FShowProgress)
                        Console.Write(" {0, 2}-{1, 2:d2}/{2, 2:d2}/{3, 4:d4}\r", FScriptCount + 1, dt.Day, dt.Month, dt.Year);
                    else
                        Console.Write("End  : {0, 2}-{1, 2:d2}/{2, 2:d2}/{3, 4:d4}\n", FScriptCount + 1, dt.Day, dt.Month, dt.Year);
                    if (FScriptCount < FFileList.Count)
                    {
                        // Seconds since FStartRun, e.g. 25,000,000 ticks prints as 2.5000 sec.
                        Console.WriteLine(string.Format("\n{0, 6:f4} sec", (DateTime.Now.Ticks - FStartRun) / (double)TimeSpan.TicksPerSecond));
                        FLogWriter.WriteLine(FFileList[FScriptCount] + " completed: " + DateTime.Now.ToString());
                    }
                    // Advancing before the call makes startNextSimulation pick the next script, or
                    // do nothing once the list is used up.
                    FScriptCount++;
                    startNextSimulation();
                }
                if (procState == (int)TCMPSimBase.ProcessingStates.PS_Fatal)
                {
                    FLogWriter.WriteLine("The simulation " + FFileList[FScriptCount] + " terminated because of a fatal error.");
                    Console.WriteLine("The simulation " + FFileList[FScriptCount] + " terminated because of a fatal error.");
                    // Setting the count to the list length ends Main's wait loop, so the remaining
                    // scripts are not run.
                    FScriptCount = FFileList.Count;
                }
            }
        }
    }
}
