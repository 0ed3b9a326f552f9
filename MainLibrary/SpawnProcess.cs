/*
 * Starts an external program with only its standard input redirected and returns a
 * SpawnProcessResult holding its pid, Process, input writer and a short text log. A synchronized
 * table keeps each started program's input writer by pid and drops it when the process exits, so
 * text can later be sent by id alone. Other methods write to that input, or kill a process by id.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace MainLibrary
{
    [Serializable]
    public static class SpawnProcess
    {
        // The input of each program that runProgram2 started, by process id, until it exits: a
        // process found by its id alone has no input that can be written to.
        private static readonly Hashtable inputs = Hashtable.Synchronized(new Hashtable());

        public static SpawnProcessResult runProgram2(String program, String working_directory)
        {
            // Runs the program with empty arguments and no quoting.
            return runProgram2(program, "", working_directory, false);
        }


        //Send string to the standard input of the process
        public static void SendProcessCmdById(Int32 id, string cmd, SpawnProcessResult spr)
        {
            if (spr != null && spr.proc != null)
            {
                // Write adds no newline, so the caller must include one where the program reads
                // whole lines.
                spr.proc.StandardInput.Write(cmd);
                
            }
        }

        public static void SendProcessCmdById(Int32 id, string cmd, Process proc)
        {
            if (proc != null)
            {
                proc.StandardInput.Write(cmd);
            }
        }

        public static void SendProcessCmdById(Int32 id, string cmd)
        {
            // An id missing from the table, because runProgram2 didn't start it or it has exited,
            // gives null here, and the next line then throws.
            StreamWriter sw = (StreamWriter)inputs[id];
            sw.WriteLine(cmd);

        }


        //Kill process
        public static void KillProcessById(int id)
        {
            // GetProcessById throws ArgumentException when no process with this id is running.
            Process processToKill = Process.GetProcessById(id);
            processToKill.Kill();

        }




        // returns SpawnProcessResult
        public static SpawnProcessResult runProgram2(string program, string arguments, string working_directory, bool quotes)
        {

            string output = "";
            SpawnProcessResult spr = new SpawnProcessResult();

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                Process proc;

                // Quoting wraps the whole argument string in one pair of double quotes, so
                // arguments a b are passed as the single argument "a b".
                if (quotes)
                {
                    output = output + program + " " + "\"" + arguments + "\"\n";
                    psi.FileName = program;
                    psi.Arguments = " " + "\"" + arguments + "\"";
                }
                else
                {
                    output = output + program + " " + arguments + "\n";
                    psi.FileName = program;
                    psi.Arguments = " " + arguments;
                }

                psi.CreateNoWindow = true;
                // Redirecting standard input requires UseShellExecute to be false.
                psi.UseShellExecute = false;
                psi.WorkingDirectory = working_directory;
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = false;
                psi.RedirectStandardError = false;

                proc = new Process();
                proc.StartInfo = psi;
                // Without this the Exited handler below never runs and table entries stay.
                proc.EnableRaisingEvents = true;

                proc.Start();

                spr.inputStream = proc.StandardInput;
                inputs[proc.Id] = spr.inputStream;
                proc.Exited += (sender, e) => inputs.Remove(((Process)sender).Id);

                output = output + "Process Created Wid PID: " + proc.Id;

                spr.pid = proc.Id;
                spr.proc = proc;
                spr.info = output;
                return spr;
            }
            catch (Exception ex)
            {
                output = output + "\n" + ex.Message + "\n\n";
                // On failure pid is -1, proc and inputStream stay unset, and info holds the
                // command line plus the error message.
                spr.pid = -1;
                spr.info = output;
            }

            return spr;
        }

    }
}
