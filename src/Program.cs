/*
 * Checks that this machine and OS suit a firmware image, then flashes it through external
 * command-line tools. Main validates three arguments, an SSID pattern, a whole-number NVM version
 * and a ROM file name, and then runs each step as a `cmd.exe` child process: a device search, a
 * registry OS check, PowerOnAR, controller enumeration, a version query and finally the update.
 * The static fields carry results from one step to the next, so the steps must run in this order.
 * Each outcome maps to its own exit code: 0 success, 1 usage, 2 any exception, 10 to 13 for
 * refusals or a timeout, or the updater's own nonzero code.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.Reflection;

namespace AR_Update_Console
{
    class Program
    {
        /// <summary>
        /// First line printed by `FwUpdateCmd enumcontrollers`; it is passed, quoted, to the
        /// version query and to the update.
        /// </summary>
        static string AR_Controller = "";
        static string OSVersion = "";
        static string ROM_Filename = "";
        static Boolean SSID_Match = false;
        static Boolean OS_Match = false;
        public static Boolean Update_Success = false;
        /// <summary>
        /// Whole-number part of the version reported by the device, compared against
        /// BIN_Nvm_Version.
        /// </summary>
        static int Current_Nvm_Version = 0;
        static string Current_Nvm_Version_Str;
        static int BIN_Nvm_Version = 0;

        /// <summary>
        /// Runs `rw` with a single write command and waits up to 17 seconds for it to finish. The
        /// exit code it returns is not read by Main.
        /// </summary>
        static int PowerOnAR()
        {
            Console.WriteLine("Please wait 15 seconds for TBT_force_power_ON.");
            Process cmd2 = new Process();
            cmd2.StartInfo.FileName = "cmd.exe";
            cmd2.StartInfo.Arguments = "/c .\\rw /command=\"w 0xfdae06e8 1\" /stdout /nologo";
            cmd2.StartInfo.UseShellExecute = false;
            cmd2.StartInfo.RedirectStandardOutput = true;
            cmd2.StartInfo.CreateNoWindow = true;
            cmd2.Start();
            cmd2.WaitForExit(17000);   //wait 17s
            return cmd2.ExitCode;
    }

        /// <summary>
        /// Redraws the whole progress screen and then sleeps for `speed` milliseconds, so each call
        /// is one timed tick. Each "I" stands for 4%, so count 10 prints ten bars and "(40%)", and
        /// 25 bars make 100%.
        /// </summary>
        static void DrawProgress(int count, int speed)
        {
            Console.Clear();
            Console.WriteLine("Update FW Please Wait...");
            Console.WriteLine("=========================");
            int i = 0;
            for (i = 0; i < count; i++)
                Console.Write("I");
            Console.Write("(" + (i * 4).ToString() + "%)\n");
            Console.WriteLine("=========================");
            System.Threading.Thread.Sleep(speed);
        }

        // Rejects characters that cmd.exe would interpret as command syntax
        static Boolean IsSafeArgument(string value)
        {
            // Main checks args[0] and args[2] with this before building command lines from them.
            // Since '"' is also rejected, the ROM name cannot close the quotes it is later wrapped
            // in.
            return value.IndexOfAny(new char[] { '&', '|', '<', '>', '^', '"', '%', '\r', '\n' }) < 0;
        }

        static int Main(string[] args)
        {
            // Any failure here prints the usage text and returns 1: a wrong argument count, a
            // non-integer version such as "5.1", or a forbidden character in the SSID or file
            // name.
            if (args.Length != 3 || !int.TryParse(args[1], out BIN_Nvm_Version) // nvm ver. convert string to int
                || !IsSafeArgument(args[0]) || !IsSafeArgument(args[2]))
            {
                Console.WriteLine();
                Console.WriteLine("Thunderbolt firmware flash tool Ver. " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
                Console.WriteLine();
                Console.WriteLine(" Usage:AR_Update_Console.exe [SSID] [NvmVersion] [ROM file name]");
                Console.WriteLine("    ex:AR_Update_Console.exe 8269103c 5 AR.bin");
                return 1;
            }
            else
            {
                try
                {
                    ROM_Filename = args[2];
                    // SSID Check
                    Process cmd = new Process();
                    cmd.StartInfo.FileName = "cmd.exe";
                    // The exit code of a pipeline is that of its last `find`, so it is 0 only when
                    // some devcon output line contains the SSID and also both "Intel" and
                    // "Graphics". Plain `find` matches case-sensitively.
                    cmd.StartInfo.Arguments = "/c devcon find *" + args[0] + "* | find \"Intel\" | find \"Graphics\" > nul";
                    cmd.StartInfo.UseShellExecute = false;
                    cmd.StartInfo.RedirectStandardOutput = true;
                    cmd.StartInfo.CreateNoWindow = true;
                    cmd.Start();
                    cmd.WaitForExit();
                    if (cmd.ExitCode != 0)
                    {
                        SSID_Match = false;
                    }
                    else
                    {
                        SSID_Match = true;
                    }

                    //OS Check
                    OSVersion = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion").GetValue("ProductName").ToString();
                    // The value is cut to the text between its first and second spaces, e.g.
                    // "Windows 10 Pro" gives "10". If no second space remains, Substring throws
                    // and Main returns 2, and a missing key or value also ends in exit code 2.
                    OSVersion = OSVersion.Substring(OSVersion.IndexOf(" ") + 1);
                    OSVersion = OSVersion.Substring(0, OSVersion.IndexOf(" "));
                    if (OSVersion == "10")
                        OS_Match = true;
                    else
                        OS_Match = false;

                    // The SSID refusal is checked before the OS refusal, so a machine failing both
                    // returns 10.
                    if (SSID_Match == false)
                    {
                        Console.WriteLine("FW is not supported on the computer");
                        Console.WriteLine("Press any key to quit installation");
                        Console.ReadKey();
                        return 10;
                    }
                    else if (OS_Match == false)
                    {
                        Console.WriteLine("FW is not supported on this OS");
                        Console.WriteLine("Press any key to quit installation");
                        Console.ReadKey();
                        return 11;
                    }
                    else
                    {

                        // Runs before the controller query and its return value is ignored, so a
                        // failed power-on only shows up later, as an enumeration error.
                        PowerOnAR();
                        Process cmd1 = new Process();
                        cmd1.StartInfo.FileName = "cmd.exe";
                        cmd1.StartInfo.Arguments = "/c .\\FwUpdateCmd enumcontrollers";
                        cmd1.StartInfo.UseShellExecute = false;
                        cmd1.StartInfo.RedirectStandardOutput = true;
                        cmd1.StartInfo.CreateNoWindow = true;
                        cmd1.Start();
                        cmd1.WaitForExit();
                        AR_Controller = cmd1.StandardOutput.ReadLine();
                        if (cmd1.ExitCode != 0)
                        {
                            // On a nonzero exit the first output line becomes the exception
                            // message, which the catch prints before returning 2.
                            throw new Exception(AR_Controller);
                        }
                        // get nvm version
                        Process cmd2 = new Process();
                        cmd2.StartInfo.FileName = "cmd.exe";
                        // Output goes to NvmVer.txt and is echoed back by `type`. Because of `&&`,
                        // `type` runs only when FwUpdateCmd exits with 0; otherwise its nonzero
                        // code is cmd's exit code.
                        cmd2.StartInfo.Arguments = "/c .\\FwUpdateCmd GetCurrentNvmVersion \"" + AR_Controller + "\" > NvmVer.txt && type NvmVer.txt";
                        cmd2.StartInfo.UseShellExecute = false;
                        cmd2.StartInfo.RedirectStandardOutput = true;
                        cmd2.StartInfo.CreateNoWindow = true;
                        cmd2.Start();
                        cmd2.WaitForExit();
                        Current_Nvm_Version_Str = cmd2.StandardOutput.ReadLine();
                        if (cmd2.ExitCode != 0)
                        {
                            throw new Exception(Current_Nvm_Version_Str);
                        }
                        // Parsed as a double with a point as decimal separator, whatever the
                        // culture, and truncated, e.g. "36.01" gives 36, so only the whole part is
                        // compared. Text that is not a number throws and gives exit code 2.
                        Current_Nvm_Version = (int)Convert.ToDouble(Current_Nvm_Version_Str, System.Globalization.CultureInfo.InvariantCulture);

                        BIN_Nvm_Version = Convert.ToInt32(args[1]);

                        // An update runs only when the image is strictly newer. For example, image
                        // version 5 against a device reporting "4.10" (truncated to 4) updates,
                        // while image 5 against "5.00" returns 12.
                        if (BIN_Nvm_Version > Current_Nvm_Version)
                        {
                            Console.WriteLine("1. Do not unplug AC adapter from system during running");
                            Console.WriteLine("2. Dis-connected Type-C devices before execution");
                            Console.WriteLine("3. Save and Close all working item and application");

                            Process cmd3 = new Process();
                            cmd3.StartInfo.FileName = "cmd.exe";
                            cmd3.StartInfo.Arguments = "/c .\\FwUpdateCmd fwupdate \"" + AR_Controller + "\" \"" + ROM_Filename + "\"";
                            cmd3.StartInfo.UseShellExecute = false;
                            cmd3.StartInfo.RedirectStandardOutput = true;
                            cmd3.StartInfo.CreateNoWindow = true;
                            cmd3.EnableRaisingEvents = true;
                            cmd3.Start();
                            // Drains the updater's output so that it never blocks on a full pipe.
                            cmd3.BeginOutputReadLine();

                            // Up to 25 ticks. While the updater runs, each tick waits 6 seconds,
                            // for at most 150 seconds in all. Once it has exited with 0, the
                            // remaining ticks pass at 300 ms each, so the bar still fills to 100%.
                            int i = 0;
                            for (i = 0; i < 25; i++)
                            {
                                if (cmd3.HasExited)
                                {
                                    // A failing updater's exit code becomes this program's exit
                                    // code, with no message of its own.
                                    if (cmd3.ExitCode != 0)
                                    {
                                        return cmd3.ExitCode;
                                    }
                                    else
                                    {
                                        DrawProgress(i + 1, 300);
                                    }

                                }
                                else
                                {
                                    DrawProgress(i + 1, 6000);
                                }
                            }
                            // The loop exits with i equal to 25 whenever it has not already
                            // returned.
                            if (i == 25)
                            {
                                // Success needs the updater to have exited with 0 by the last
                                // tick. If it is still running, the run counts as a timeout.
                                if (cmd3.HasExited && cmd3.ExitCode == 0)
                                {
                                    Console.Clear();
                                    Console.WriteLine("Update FW Complete!!");
                                    Console.WriteLine("=========================");
                                    Console.WriteLine("IIIIIIIIIIIIIIIIIIIIIIIII(100%)");
                                    Console.WriteLine("=========================");
                                    return 0;
                                }
                                else
                                {
                                    Process cmd5 = new Process();
                                    cmd5.StartInfo.FileName = "cmd.exe";
                                    // Force-kills every process named FwUpdateCmd.exe, with its
                                    // child processes (/T). It is started without waiting, and its
                                    // result is not checked.
                                    cmd5.StartInfo.Arguments = "/c taskkill /F /IM FwUpdateCmd.exe /T > nul";
                                    cmd5.StartInfo.UseShellExecute = false;
                                    cmd5.StartInfo.RedirectStandardOutput = true;
                                    cmd5.StartInfo.CreateNoWindow = true;
                                    cmd5.EnableRaisingEvents = true;
                                    cmd5.Start();
                                    Console.WriteLine("Installation Fail with errorcode 13");
                                    Console.WriteLine("Please install again or contact for IXVEVO support");
                                    Console.WriteLine("Press any key to quit installation");
                                    Console.ReadKey();
                                    return 13;
                                }
                            }

                        }
                        else
                        {
                            Console.WriteLine("NVM is up to date and no need to update");
                            Console.WriteLine("Press any key to quit installation");
                            Console.ReadKey();
                            return 12;
                        }
                    }
                    // Reached only if the update branch ends without returning. Each path shown
                    // above returns first.
                    return 0;
                }
                catch (Exception e)
                {
                    // Any exception from the steps above, including failed parsing of the reported
                    // version, ends with its message and exit code 2.
                    Console.WriteLine(e.Message);
                    return 2;
                }
            }
        }

    }
}
