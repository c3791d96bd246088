/*
 * Checks the AusCmd command-line program end to end by launching its built DLL under dotnet, then
 * asserting on its standard output and on the log, trace and error files it leaves in the working
 * folder. Each test writes its scripts into a fresh temporary folder with writeScript or
 * File.WriteAllText, calls runAusCmd with the arguments, and reads the results with readFile. The
 * scripts hold only a clock component whose start and finish dates the engine steps through one
 * day at a time, so the two dates fix how many days a run covers.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AusCmd.Tests
{
    // Each test runs the built AusCmd as its own process, in a new folder that holds the test's scripts.
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this initializer gives every test its own
        /// folder.
        /// </summary>
        protected string FDir = Directory.CreateTempSubdirectory("auscmd").FullName;

        private string runAusCmd(params string[] args)
        {
            // Running in FDir makes relative script names and the output files resolve there; only
            // standard output is redirected, so error output is not captured.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = FDir, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AusCmd.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using (Process proc = Process.Start(info))
            {
                // Waits up to 60 seconds; a run still going then is killed with its child
                // processes before the assertion fails, so no process outlives the test.
                bool exited = proc.WaitForExit(60000);
                if (!exited)
                    proc.Kill(true);
                Assert.True(exited, "AusCmd did not exit");
                return proc.StandardOutput.ReadToEnd();
            }
        }

        private void writeScript(string name, string start, string finish)
        {
            // The init elements sit inside CDATA, so the script stays well-formed XML while the
            // engine finds the dates by pattern in the raw text; start and finish are inserted
            // without escaping.
            File.WriteAllText(Path.Combine(FDir, name), "<simulation name=\"test\">\n  <component name=\"clock\" executable=\"TimeServer\">\n    <initdata><![CDATA[\n"
                + "      <init name=\"start\" kind=\"string\"><val>" + start + "</val></init>\n"
                + "      <init name=\"finish\" kind=\"string\"><val>" + finish + "</val></init>\n    ]]></initdata>\n  </component>\n</simulation>\n");
        }

        private string readFile(string name)
        {
            return File.ReadAllText(Path.Combine(FDir, name));
        }

        [Fact]
        public void noArgumentsShowsTheUsage()
        {
            Assert.Contains("Useage: AusCmd.exe [options] batchOrSDMLfile", runAusCmd());
        }

        [Fact]
        public void sdmlAndAfsScriptsRunToTheirFinishDate()
        {
            writeScript("one.sdml", "2000/01/01", "2000/01/10");
            writeScript("two.afs", "2001/02/01", "2001/02/05");
            string output = runAusCmd("one.sdml");
            Assert.Contains("Using Win32 engine", output);
            // The number before the dash is 1 for the first script run; in the batch test two.sdml
            // gets 2 although missing.sdml sits between them, so scripts that are not found are
            // not counted.
            Assert.Contains("End  :  1-10/01/2000", output);
            Assert.Contains("one.sdml completed", readFile("one.log"));
            Assert.Contains("Done - ", readFile("one.log"));
            // Without -t or -T no trace file is expected.
            Assert.False(File.Exists(Path.Combine(FDir, "one_trace.log")));
            Assert.Contains("End  :  1-05/02/2001", runAusCmd("two.afs"));
            Assert.Contains("two.afs completed", readFile("two.log"));
        }

        [Fact]
        public void batchRunsItsScriptsInOrderUpToABlankLineAndReportsMissingOnes()
        {
            writeScript("one.sdml", "2000/01/01", "2000/01/10");
            writeScript("two.sdml", "2001/02/01", "2001/02/05");
            writeScript("never.sdml", "2002/01/01", "2002/01/05");
            // The blank line ends the batch, so never.sdml must not run, nor be named in the
            // output or the log.
            File.WriteAllText(Path.Combine(FDir, "batch.s"), "one.sdml\nmissing.sdml\ntwo.sdml\n\nnever.sdml\n");
            string output = runAusCmd("batch.s");
            Assert.Contains("Cannot find missing.sdml", output);
            Assert.Contains("End  :  1-10/01/2000", output);
            Assert.Contains("End  :  2-05/02/2001", output);
            string log = readFile("batch.log");
            Assert.Contains("Cannot find missing.sdml", log);
            int one = log.IndexOf("one.sdml completed");
            Assert.True(one >= 0 && one < log.IndexOf("two.sdml completed"), log);
            Assert.DoesNotContain("never", output + log);
        }

        [Fact]
        public void batchReportsScriptsThatCannotStartAndGoesOn()
        {
            // tiny.sdml is well-formed XML without the expected contents, and broken.sdml lacks
            // its closing tag so loading it throws; both must be reported while good.sdml still
            // completes.
            File.WriteAllText(Path.Combine(FDir, "tiny.sdml"), "<simulation name=\"x\"/>");
            writeScript("good.sdml", "2000/01/01", "2000/01/10");
            File.WriteAllText(Path.Combine(FDir, "broken.sdml"), readFile("good.sdml").Replace("</simulation>", ""));
            File.WriteAllText(Path.Combine(FDir, "batch.s"), "tiny.sdml\nbroken.sdml\ngood.sdml\n");
            string output = runAusCmd("batch.s");
            Assert.Contains("Invalid file tiny.sdml", output);
            Assert.Contains("Exception caught in AusCmd.exe:startNextSimulation()", output);
            string log = readFile("batch.log");
            Assert.Contains("Invalid file tiny.sdml", log);
            Assert.Contains("good.sdml completed", log);
        }

        [Fact]
        public void optionsShowProgressChooseTheEngineAndWriteTraces()
        {
            writeScript("one.sdml", "2000/01/01", "2000/01/10");
            string output = runAusCmd("-vt", "one.sdml");
            Assert.Contains("Using Win32 engine", output);
            // With -v the progress line ends in a carriage return, and no End line is expected.
            Assert.Contains("  1-10/01/2000\r", output);
            Assert.DoesNotContain("End  :", output);
            string[] trace = File.ReadAllLines(Path.Combine(FDir, "one_trace.log"));
            // The days 2000/01/01 to 2000/01/10, both included, give ten trace lines, and the last
            // one is the finish date.
            Assert.Equal(10, trace.Length);
            Assert.Equal("2000/01/10", trace[9]);

            // -T turns on full messages, so the same day's line carries more text after the date;
            // this second run overwrites the trace file.
            Assert.Contains("Using .net engine", runAusCmd("-d", "-T", "one.sdml"));
            string[] fullTrace = File.ReadAllLines(Path.Combine(FDir, "one_trace.log"));
            Assert.Equal(10, fullTrace.Length);
            Assert.StartsWith("2000/01/10", fullTrace[9]);
            Assert.True(fullTrace[9].Length > trace[9].Length, fullTrace[9]);
        }

        [Fact]
        public void scriptWithoutDatesEndsInAFatalError()
        {
            writeScript("bad.sdml", "2000/01/01", "2000/01/10");
            // Renaming finish to end leaves the finish date unfound, so the run ends in PS_Fatal
            // and the error log names the missing finish date.
            File.WriteAllText(Path.Combine(FDir, "bad.sdml"), readFile("bad.sdml").Replace("\"finish\"", "\"end\""));
            string output = runAusCmd("bad.sdml");
            Assert.Contains("The simulation bad.sdml terminated because of a fatal error.", output);
            Assert.Contains("terminated because of a fatal error", readFile("bad.log"));
            Assert.Contains("finish", readFile("bad_errors.log"));
        }

        [Fact]
        public void missingFileAndUnknownExtensionAreReported()
        {
            Assert.Contains("Cannot find nothere.sdml", runAusCmd("nothere.sdml"));
            Assert.Contains("Cannot find nothere.sdml", readFile("nothere.log"));
            File.WriteAllText(Path.Combine(FDir, "notes.txt"), "one.sdml\n");
            string output = runAusCmd("notes.txt");
            Assert.Contains("Invalid file notes.txt", output);
            Assert.Contains("No scripts to run in the notes.txt file!", output);
        }
    }
}
