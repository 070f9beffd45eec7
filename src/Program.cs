/*
 * Takes a file path, a directory and a name from the command line and checks them. It passes them
 * to the native option parser in libclamav.dll, then scans the file through the native engine via
 * scanmanager and scanfile. Failures are written by cLogger to a log file under the local
 * application data folder. Main, scanmanager and scanfile each catch their own exceptions, so an
 * error is logged rather than ending the process with an unhandled exception.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;


namespace Clamscan
{
    class Program
    {
        /// <summary>
        /// Native functions are bound by export ordinal rather than by name, so each ordinal must
        /// match the libclamav.dll that is actually loaded.
        /// </summary>
        [DllImport("libclamav.dll", EntryPoint = "#44284")]
        private static extern IntPtr optparse(IntPtr cfgfile, int argc, string[] argv, int verbose, int toolmask, int ignore, IntPtr oldopts);

        [DllImport("libclamav.dll", EntryPoint = "#30")]
        private static extern int cl_scandesc_callback(int desc, IntPtr scanned, uint scanoptions, string dir, string FileName);

        [DllImport("libclamav.dll", EntryPoint = "#44275")]
        private static extern int safe_open(string path, int flags);

        /// <summary>
        /// Log file for the single-argument WriteToFile overload, built once when Program is first
        /// used.
        /// </summary>
        public static string sLogPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Drarotec\Advanced System Protector\ClamAVLog.txt");

        private static void Main(string[] args)
        {
            IntPtr iOptions = IntPtr.Zero;
            try
            {
                // Any other argument count does nothing and leaves the exit code at zero.
                if (args.Length == 3)
                {
                    // This returns only when all three are empty; a lone empty file path is still
                    // stopped by the File.Exists check below.
                    if (String.IsNullOrEmpty(args[0]) && String.IsNullOrEmpty(args[1]) && String.IsNullOrEmpty(args[2]))
                        return;
                    if (!File.Exists(args[0]))
                    {
                        return;
                    }
                    if (!Directory.Exists(args[1]))
                    {
                        return;
                    }
                    // The backslash is appended unconditionally, so C:\tmp becomes C:\tmp\ and a
                    // path already ending in a backslash gets a second one.
                    args[1] = args[1] + @"\";
                    // The argument count is fixed at three to match the three checked entries in
                    // args.
                    iOptions = optparse(IntPtr.Zero, 3, args, 1, 1 << 3, 0, IntPtr.Zero);
                    if (iOptions == IntPtr.Zero)
                    {
                        cLogger.WriteToFile("!Can't parse command line options" + '\n');
                        return;
                    }
                    scanmanager(args[0], args[1], args[2]);
                }
                
            }
            catch (Exception ex)
            {
                cLogger.WriteToFile("Main : " + ex.Message);
            }
        }

        static void scanfile(string filename, uint options, string dir, string UnpackedFileName)
        {
            try
            {
                int fd;

                // A failed open returns silently, with no log entry and the exit code left at
                // zero.
                if ((fd = safe_open(filename, 0x8000)) == -1) /*O_BINARY|O_RDONLY */
                    return;

                // Any result but clean (zero), a detection or an engine error, is logged and
                // becomes the exit code.
                int ret = cl_scandesc_callback(fd, IntPtr.Zero, options, dir, UnpackedFileName);
                if (ret != 0)
                {
                    cLogger.WriteToFile("scanfile : engine returned " + ret);
                    Environment.ExitCode = ret;
                }
            }
            catch (Exception ex)
            {
                cLogger.WriteToFile("scanfile : " + ex.Message);
            }
        }

        static void scanmanager(string filename, string dir, string UnpackedFileName)
        {
            // Options start empty and receive a single flag before the scan.
            uint options = 0;
            try
            {
                options |= 0x20;
                scanfile(filename, options, dir, UnpackedFileName);
            }
            catch (Exception ex)
            {
                cLogger.WriteToFile("scanmanager : " + ex.Message);
            }
        }
    }
    /// <summary>
    /// Appends lines to text log files, creating the file first when it is absent, and prints its
    /// own errors to the console instead of throwing them.
    /// </summary>
    class cLogger
    {
        public static void WriteToFile(string sMessage)
        {
            try
            {
                // The empty file is created and then reopened for append; this overload does not
                // create the folder, so a missing folder ends in the catch.
                if (!File.Exists(Program.sLogPath))
                {
                    FileStream fs = new FileStream(Program.sLogPath, FileMode.CreateNew, FileAccess.Write);
                    fs.Close();
                    fs.Dispose();
                }

                StreamWriter sw = new System.IO.StreamWriter(Program.sLogPath, true);
                // Each entry is prefixed with local day, month, year and 12-hour time with AM/PM,
                // then a vertical bar.
                sw.WriteLine(string.Format("{0} | {1}", System.DateTime.Now.ToString("dd-MMM-yyyy : hh:mm:ss tt"), sMessage));
                sw.Close();
                sw.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine("In WritetoFile :" + ex.ToString());
            }
        }
        public static void WriteToFile(string sMessage, string sLogPath)
        {
            // Defaults to writing a full line.
            WriteToFile(sMessage, sLogPath, true);
        }


        public static void WriteToFile(string sMessage, string sLogPath, bool bWriteLine)
        {
            try
            {
                // The parent folder is created on demand, unlike in the single-argument overload.
                if (!Directory.Exists(Path.GetDirectoryName(sLogPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(sLogPath));
                }

                if (!File.Exists(sLogPath))
                {
                    FileStream fs = new FileStream(sLogPath, FileMode.CreateNew, FileAccess.Write);
                    fs.Close();
                    fs.Dispose();
                }

                StreamWriter sw = new System.IO.StreamWriter(sLogPath, true);
                // False writes the text without a line break, so successive calls join on one
                // line.
                if (bWriteLine)
                {
                    sw.WriteLine(sMessage);
                }
                else
                {
                    sw.Write(sMessage);
                }


                sw.Close();
                sw.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine("In WritetoFile :" + ex.ToString());
            }
        }
    }
}
