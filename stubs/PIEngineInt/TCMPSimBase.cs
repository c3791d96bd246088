// Stand-in for the PIEngineInt simulation engine, which can't be had here. It runs no models: it reads
// the time server's "start" and "finish" init values (yyyy/MM/dd) from the script and, in the background,
// steps the simulated date one day at a time from start to finish. With tracing on it writes a line per
// day to the trace file; a script whose dates are missing or unreadable ends in PS_Fatal, with the reason
// written to the error log. A script that is not well-formed XML can't be loaded: beginProcessing throws.
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace PIEngineInt
{
    public abstract class TCMPSimBase
    {
        // 0, which has no name here, is the state of a run still going on
        public enum ProcessingStates
        {
            PS_Completed = 1,
            PS_MaxTime,
            PS_Fatal
        }

        protected const string DateFormat = "yyyy/MM/dd";
        protected readonly object FLock = new object();
        protected int FState;
        protected DateTime FToday;
        protected volatile bool FRunning;
        protected string FLogFile;
        protected string FTraceFile;
        protected bool FDoTrace;
        protected bool FFullMsgs;

        public bool Running
        {
            get { return FRunning; }
        }

        public void configLog(string fileName, bool logErrors)
        {
            FLogFile = logErrors ? fileName : null;
            if (logErrors)
                File.WriteAllText(fileName, "");
        }

        // Only the file, the trace switch and the full-messages switch are used by the stand-in.
        public void configTracing(string fileName, bool doTrace, bool traceEvents, bool fullMsgs, bool traceValues, bool traceDebug, double stageStart, double stageEnd)
        {
            FTraceFile = fileName;
            FDoTrace = doTrace;
            FFullMsgs = fullMsgs;
        }

        // Throws for a script that is not well-formed XML, else starts the run in the background and returns
        // at once; the flag is not used by the stand-in.
        public void beginProcessing(string script, bool flag)
        {
            XDocument.Parse(script);
            FRunning = true;
            Task.Run(() => run(script));
        }

        // Sets the simulated date reached and returns the state: 0 while running, else a ProcessingStates value.
        public int getProcessingTime(ref DateTime today)
        {
            lock (FLock)
            {
                today = FToday;
                return FState;
            }
        }

        private void run(string script)
        {
            try
            {
                DateTime start = readDate(script, "start");
                DateTime finish = readDate(script, "finish");
                StreamWriter trace = FDoTrace ? new StreamWriter(FTraceFile) : null;
                for (DateTime day = start; day <= finish; day = day.AddDays(1))
                {
                    lock (FLock)
                        FToday = day;
                    if (trace != null)
                    {
                        string date = day.ToString(DateFormat, CultureInfo.InvariantCulture);
                        if (FFullMsgs)
                            trace.WriteLine("{0} tick: day {1} of {2}", date, (day - start).Days + 1, (finish - start).Days + 1);
                        else
                            trace.WriteLine(date);
                    }
                    Thread.Sleep(1);
                }
                if (trace != null)
                    trace.Close();
                endRun(ProcessingStates.PS_Completed);
            }
            catch (Exception ex)
            {
                if (FLogFile != null)
                    File.AppendAllText(FLogFile, ex.Message + Environment.NewLine);
                endRun(ProcessingStates.PS_Fatal);
            }
        }

        private void endRun(ProcessingStates state)
        {
            lock (FLock)
                FState = (int)state;
            FRunning = false;
        }

        private static DateTime readDate(string script, string name)
        {
            Match m = Regex.Match(script, "<init[^>]*name=\"" + name + "\"[^>]*>\\s*<val>([^<]*)</val>");
            if (!m.Success)
                throw new FormatException("The script gives no " + name + " date.");
            DateTime date;
            if (!DateTime.TryParseExact(m.Groups[1].Value.Trim(), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                throw new FormatException("Cannot read the " + name + " date \"" + m.Groups[1].Value + "\" (" + DateFormat + ").");
            return date;
        }
    }

    // The "Win32 engine"
    public class TCMPSimulation : TCMPSimBase
    {
    }

    // The ".net engine" (option -d)
    public class TCMPSimDotNet : TCMPSimBase
    {
    }
}
