/*
 * Runs an interactive console terminal over a serial port. It prints a banner and the available
 * ports, asks for a port and a baud rate, and opens a SerialTransactor. A background task then
 * reads commands forever while the main thread blocks. Each typed line is either a local command
 * (help, exit, clear log, get/set timeout, dump all) or is sent to the device unchanged, with
 * replies printed to the console. Transaction messages reported by the transactor, along with the
 * program's own notices, are appended with a timestamp to a log file, and any exception caught by
 * TryFatal prints its chain and ends the process.
 */
using NorriLin.DeviceManagement.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.IO.Ports;
using NorriLin.SerialTerminal.Properties;
using System.IO;

namespace NorriLin.SerialTerminal
{
    public class Program
    {
        /// <summary>
        /// The name is relative, so the log lands in the current working directory; Log appends to
        /// it and ClearLog empties it.
        /// </summary>
        const string LogFile = "SerialTerminal_Console_Log.txt";

        public static void Main(string[] args)
        {
            // Keeps 500 lines of console scroll-back.
            Console.BufferHeight = 500;

            string version = string.Join(".", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.Split('.').Take(3));

            Console.WriteLine("********************************************************************************");
            Console.WriteLine("* Serial Terminal V " + version);
            Console.WriteLine("* Copyright Brightfield Instruments, Inc. - 2016 - All rights reserved");
            Console.WriteLine("* This application will open a raw connection on a specified COM port.");
            Console.WriteLine("********************************************************************************");
            Console.WriteLine("");

            Console.WriteLine("Available Serial Ports on this System:");
            foreach (var port in SerialTransactor.GetPortNames())
            {
                Console.WriteLine(port);
            }

            Console.WriteLine("");

            Console.Write("COM Port: ");
            string comPort = Console.ReadLine();

            // Input that does not start with COM gets the prefix: '3' becomes COM3, while 'com3'
            // is left as typed because the check upper-cases it first. Input with COM anywhere
            // other than the start is also prefixed.
            if (comPort.ToUpper().IndexOf("COM") != 0)
            {
                comPort = "COM" + comPort;
            }

            int baudRate;

            // Repeats until the line parses as an int, and no range check is applied.
            while (true)
            {
                Console.Write("Baud Rate: ");

                if (int.TryParse(Console.ReadLine(), out baudRate))
                {
                    break;
                } else
                {
                    Console.WriteLine("Baud rate must be a valid integer");
                }
            }

            SerialTransactor transactor = null;

            // Construction runs inside TryFatal, so a failure to open the port prints the error
            // and exits. The lambda assigns the captured transactor variable, which the lines
            // below rely on.
            TryFatal(() => {
                transactor = new SerialTransactor(comPort, baudRate, 100, 8, Parity.None, StopBits.One, Handshake.None, "\r");
                // Every monitored transaction message goes to the log file, not to the console.
                transactor.TransactionMonitor += (msg, properties) => { Log(msg); };
            });

            // This line is reached only when construction succeeded, since TryFatal exits the
            // process otherwise.
            Console.WriteLine("Serial connection successfully opened");

            Log($"<notify> Serial connection opened on {comPort} at {baudRate} baud");
            Log($"<notify> Timeout is {transactor.Timeout} ms");

            // Start the command processing thread...
            Task.Run(async () =>
            {
                // Each command runs under TryFatal, so an exception from any command ends the
                // whole program rather than just that command.
                while (true)
                {
                    TryFatal(() => ProcessCommand(transactor));
                }
            });

            // Block main thread to keep application running indefinitely
            new ManualResetEvent(false).WaitOne();
        }

        /// <summary>
        /// Reads one console line and dispatches on its lower-cased text. Keywords match regardless
        /// of case, but arguments are taken from the original line, so their case is kept.
        /// </summary>
        private static void ProcessCommand(SerialTransactor transactor)
        {
            string command = Console.ReadLine();

            // Blank lines are ignored, and a null returned at end of input counts as blank too.
            if (string.IsNullOrEmpty(command))
            {
                return;
            } else if (command.ToLower() == "help")
            {
                Console.WriteLine(Resources.README);
                return;
            } else if (command.ToLower() == "exit")
            {
                Log("<notify> Closing terminal");
                // Environment.Exit ends the process here, so no return follows.
                Environment.Exit(0);
            } else if (command.ToLower() == "clear log")
            {
                ClearLog();
                Console.WriteLine("Log cleared.");
                return;
            } else  if (command.ToLower() == "get timeout")
            {
                Console.WriteLine($"Timeout is {transactor.Timeout}ms");
                return;

            } else if (command.ToLower().StartsWith("set timeout "))
            {
                // Strips the prefix by its length, so 'SET TIMEOUT 500' gives '500'. Any parsed
                // integer, including zero or a negative value, is assigned without further checks.
                string timeoutString = command.Remove(0, "set timeout ".Length);
                int timeoutMS;

                if (!int.TryParse(timeoutString, out timeoutMS)) {
                    Console.WriteLine($"Invalid timeout: {timeoutString}");
                } else
                {
                    transactor.Timeout = timeoutMS;
                    Console.WriteLine($"Timeout set to {timeoutMS}ms");
                    Log($"<notify> Timeout set to {timeoutMS} ms");
                }

                return;
            } else if (command.ToLower().StartsWith("dump all "))
            {
                // Everything after the prefix is the device address, which is prepended to each
                // query below.
                string device = command.Remove(0, "dump all ".Length);
                
                Console.WriteLine($"Dumping configuration for device: {device}");
                Log($"<notify> Dumping configuration for device: {device}");

                // The first 202 queries go through SafeTransact, so a failing query prints <no
                // response> and the dump continues.
                Console.WriteLine(FormatResponse(SafeTransact(transactor, device)));
                Console.WriteLine(FormatResponse(SafeTransact(transactor, device + "ve")));

                // Queries registers 1 through 200; for device 1 this sends 1$$R1 up to 1$$R200.
                for (int R = 1; R <= 200; R++)
                {
                    Console.WriteLine(FormatResponse(SafeTransact(transactor, device + "$$R" + R)));
                }

                // These table queries are not guarded, so an exception here ends the program
                // through the TryFatal wrapper in Main.
                Console.WriteLine(FormatResponse(transactor.TransactTable(device + "??M*")));
                Console.WriteLine(FormatResponse(transactor.TransactTable(device + "??G*")));
                Console.WriteLine(FormatResponse(transactor.TransactTable(device + "fpc")));
                Console.WriteLine(FormatResponse(transactor.TransactTable(device + "fpv")));
                Console.WriteLine(FormatResponse(transactor.TransactTable(device + "qgv")));
                Console.WriteLine(FormatResponse(transactor.TransactTable(device + "qappsv")));
                Console.WriteLine(FormatResponse(transactor.TransactTable(device + "qaptov")));
                Console.WriteLine(FormatResponse(transactor.TransactTable(device + "qaptsv")));
                Console.WriteLine(FormatResponse(transactor.TransactTable(device + "qabtov")));
                Console.WriteLine(FormatResponse(transactor.TransactTable(device + "qdptov")));
                Console.WriteLine(FormatResponse(transactor.TransactTable(device + "qdptsv")));
                Console.WriteLine(FormatResponse(transactor.TransactTable(device + "qmfgv")));

                Console.WriteLine($"Finished dumping configuration for device: {device}");
                Log($"<notify> Finished dumping configuration for device: {device}");
                return;
            }

            // Any line not matched above is sent verbatim, and every returned line is printed.
            Console.WriteLine(FormatResponse(transactor.TransactTable(command)));
        }

        /// <summary>
        /// Swallows every exception and returns an empty string, which FormatResponse turns into
        /// &lt;no response&gt;.
        /// </summary>
        private static string SafeTransact(SerialTransactor transactor, string message)
        {
            try
            {
                return transactor.Transact(message);
            } catch (Exception)
            {
                return "";
            }
        }

        private static string FormatResponse(string response)
        {
            if (!string.IsNullOrEmpty(response))
            {
                return response;
            }

            return "<no response>";
        }

        private static string FormatResponse(List<string> response)
        {
            // Lines are joined with newlines, so an empty list joins to an empty string and prints
            // <no response>.
            return FormatResponse(string.Join(Environment.NewLine, response));
        }

        private static void TryFatal(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                // Walks from the outer exception inward through InnerException, printing each
                // message and stack trace with its depth, where 0 is the outermost.
                int depth = 0;

                while (e != null)
                {
                    Console.WriteLine("Fatal Error: " + Environment.NewLine + e.Message + Environment.NewLine);
                    Console.WriteLine($"Depth ({depth}): {e.StackTrace}{Environment.NewLine}");

                    e = e.InnerException;
                    depth++;
                }
                
                Console.WriteLine("Press any key to exit.");
                // Waits for a key so the error stays visible before exit code 1 ends the process.
                Console.ReadKey();

                Environment.Exit(1);
            }
        }

        private static void Log(string message)
        {
            // AppendAllText creates the file when it is absent, and each entry ends with the local
            // time in brackets.
            File.AppendAllText(LogFile, message + " [" + DateTime.Now + "]" + Environment.NewLine);
        }

        private static void ClearLog()
        {
            // Overwrites the file with no content rather than deleting it.
            File.WriteAllText(LogFile, "");
        }
    }
}
