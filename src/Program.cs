using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using EnvDTE80;
using EnvDTE;
using System.Runtime.InteropServices;
using System.Threading;
using Process = System.Diagnostics.Process;
using Thread = System.Threading.Thread;

namespace InstallToolboxControls
{
    class Program:IOleMessageFilter
    {
        /// <summary>
        /// The returned result and the previous filter are not used by Register or Revoke.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int
        CoRegisterMessageFilter(IOleMessageFilter newFilter,
        out IOleMessageFilter oldFilter);

        // Path of control to be added on toolbox
        private static string ctrlPath = null;

        // Visual Studio version
        private static string progID = null;

        // Check Visual Studio is active on the computer
        private static bool IsVSActive()
        {
            try
            {
                Process[] processes = Process.GetProcesses();
                foreach (Process p in processes)
                {
                    // The process name is compared without regard to case and culture, so any
                    // running instance of devenv counts.
                    if (string.Compare(p.ProcessName, "devenv", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return false;
        }

        // Check Visual Studio is closed. Otherwise put alert until it's closed
        private static bool CheckVSClosed()
        {
            while (IsVSActive())
            {
                System.Windows.Forms.MessageBox.Show("Please close all Visual Studio and try again.", "Information");
                return false;
            }
            return true;
        }

   
        [STAThread]
        static void Main(string[] args)
        {
            // At least two arguments are needed, the mode and the tab name. With fewer, nothing is
            // registered and nothing runs.
            if (args.GetLength(0) < 2)
            {
                return;
            }

            // Nothing is installed or removed while Visual Studio is open.
            if (!CheckVSClosed())
            {
                return;
            }

            progID = "VisualStudio.DTE.8.0"; // MSVS 2005 (ver 8.0)

            // A fourth argument overrides the default ProgID. An empty value or "-" keeps the
            // default, so the ProgID can be skipped in that position.
            if (args.GetLength(0) > 3 && args[3]!=null && args[3] != "" && args[3]!="-")
            {
                progID = args[3];
            }

            Program prg = new Program();
            prg.Register();


            // if [0] == '-install'
            // argv[1] = Tab name of Toolbox
            // argv[2] = Add control to Toolbox
            if (args[0].Equals("-install", StringComparison.CurrentCultureIgnoreCase))
            {
                // Installing also needs the control path as the third argument. This check returns
                // before Revoke, so the message filter stays registered only until the process
                // exits.
                if (args.GetLength(0) < 3)
                {
                    return;
                }
                ctrlPath = args[2];
                // A return of 2 means the tab already exists. Only then is the tab removed and
                // installed again, so an existing tab ends up rebuilt with the control from
                // ctrlPath. Any other failure of the first install is reported inside
                // InstallControl and is not retried.
                if (prg.InstallControl(args[1], progID) == 2)
                {
                    if (prg.UninstallControl(args[1], progID) == 0)
                    {
                        if (prg.InstallControl(args[1], progID) != 0)
                        {
                            System.Console.WriteLine("Installation is failed, please try again.");
                        }
                    }
                }
            }
            // if [0] == '-uninstall'
            // argv[1] = Tab name on toolbox
            else if (args[0].Equals("-uninstall", StringComparison.CurrentCultureIgnoreCase))
            {
                prg.UninstallControl(args[1], progID);
            }

            prg.Revoke();

            // Clean-up
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }


        /// <summary>
        /// The method to install control on Toolbox
        /// </summary>
        /// <param name="TabName">Name of Tab on Tooblox</param>
        /// <param name="ProgID">Programmatic ID for Visual Studio DTE</param>
        /// <returns>0 on success to install, otherwise an error is occured</returns>
        private int InstallControl(string TabName, string ProgID)
        {
            System.Console.WriteLine("Installing...");

            Type type = Type.GetTypeFromProgID(ProgID);
            // The second argument asks for a non-public constructor to be allowed. Each call
            // starts its own instance, so a reinstall starts the environment up to three times.
            DTE dte = (DTE)Activator.CreateInstance(type, true);

            // Create temp file name for C# application
            string fileName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
            string TempProjectPath = String.Format("{0}{1}", Path.GetTempPath(), fileName);

            // Get C# Windows application template
            Solution2 soln2 = (dte.Solution as Solution2);
            soln2.GetProjectTemplate("WindowsApplication.zip", "CSharp");

            // Find if it's busy on getting toolbox window
            bool busy = false;
            Window ToolboxWindow = null;
            do
            {
                try
                {
                    // Get toolbox window
                    ToolboxWindow = dte.Windows.Item(Constants.vsWindowKindToolbox);
                    busy = false;
                }
                catch (Exception ex)
                {
                    // if it's busy, try it until toolbox window is ready to open
                    if (ex.Message.Contains("application is busy"))
                    {
                        busy = true;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        Marshal.ReleaseComObject(dte);
                        System.Console.WriteLine(ex.Message);
                        return 1;
                    }
                }
            } while (busy);

            // Find if it's busy on getting toolbox
            busy = false;
            ToolBox ToolboxCS = null;
            do
            {
                try
                {
                    //Open Toolbox window
                    ToolboxCS = (ToolBox)ToolboxWindow.Object;
                    busy = false;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("application is busy"))
                    {
                        busy = true;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        Marshal.ReleaseComObject(dte);
                        System.Console.WriteLine(ex.Message);
                        return 1;
                    }
                }
            } while (busy);

            // Find if it's busy on addding Tab name to Toolbox
            busy = false;
            ToolBoxTab maintab = null;
            do
            {
                try
                {
                    // if Tab name to be added is already existed on Toolbox, it throws an exception and it is stopped.
                    maintab = ToolboxCS.ToolBoxTabs.Add(TabName);
                    busy = false;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("application is busy"))
                    {
                        busy = true;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        // The duplicate-tab case is told apart from other failures only by the
                        // words "already exists" in the message. The caller relies on return value
                        // 2 for this case.
                        if (ex.Message.Contains("already exists"))
                        {
                            Marshal.ReleaseComObject(dte);
                            System.Console.WriteLine("Tab name, "+TabName+" already exists.");
                            return 2;
                        }
                        else
                        {
                            Marshal.ReleaseComObject(dte);
                            System.Console.WriteLine(ex.Message);
                            return 1;
                        }
                    }
                }
            } while (busy);

            // The toolbox is made visible and its tab activated before items are added. The item
            // calls that follow work on the active tab.
            ToolboxWindow.Visible = true;
            dte.ExecuteCommand("View.PropertiesWindow", "");
            maintab.Activate();

            // Add control to toolbox
            do
            {
                try
                {
                    int tbCount = maintab.ToolBoxItems.Count;

                    maintab.ToolBoxItems.Item(1).Select();
                    // The control is added as a .NET component using the file at ctrlPath, with
                    // the tab name passed as the item name.
                    maintab.ToolBoxItems.Add(TabName, ctrlPath, vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);

                    busy = false;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("application is busy"))
                    {
                        busy = true;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        Marshal.ReleaseComObject(dte);
                        System.Console.WriteLine(ex.Message);
                        return 1;
                    }
                }
            } while (busy);

            // Check if control is added on toolbox
            do
            {
                try
                {
                    // This check only re-reads the tab. A failure that is not a busy error is
                    // ignored, and the install is still reported as successful.
                    maintab = ToolboxCS.ToolBoxTabs.Item(TabName);
                    busy = false;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("application is busy"))
                    {
                        busy = true;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        busy = false;
                    }
                }
            } while (busy);

            // Close Tempory solution and Quit
            do
            {
                try
                {
                    // Passing false closes the solution without saving it, so nothing is written
                    // to disk before Quit.
                    dte.Solution.Close(false);
                    busy = false;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("application is busy"))
                    {
                        busy = true;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        Marshal.ReleaseComObject(dte);
                        System.Console.WriteLine(ex.Message);
                        return 1;
                    }
                }
            } while (busy);

            // Quit shuts down the instance started above. The error paths release dte without
            // calling Quit.
            dte.Quit();

            Marshal.ReleaseComObject(dte);
            System.Console.WriteLine("Installation successfully completed.");
            return 0;
        }

        /// <summary>
        /// The method to remove a Tab on Toolbox
        /// </summary>
        /// <param name="TabName">Name of Tab on Toolbox</param>
        /// <param name="ProgID">Programmatic ID for Visual Studio DTE</param>
        /// <returns>0 on success to uninstall, otherwise an error is occured</returns>
        private int UninstallControl(string TabName, string ProgID)
        {
            System.Console.WriteLine("Uninstalling...");

            Type type = Type.GetTypeFromProgID(ProgID);
            DTE dte = (DTE)Activator.CreateInstance(type, true);

            // Find if it is busy on getting toolbox window.
            bool busy = false;
            Window ToolboxWindow = null;
            do
            {
                try
                {
                    // Get toolbox window
                    ToolboxWindow = dte.Windows.Item(Constants.vsWindowKindToolbox);
                    busy = false;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("application is busy"))
                    {
                        busy = true;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        Marshal.ReleaseComObject(dte);
                        System.Console.WriteLine(ex.Message);
                        return 1;
                    }
                }
            } while (busy);

            // Find if it is busy on getting toolbox.
            busy = false;
            ToolBox ToolboxCS = null;
            do
            {
                try
                {
                    // Get toolbox
                    ToolboxCS = (ToolBox)ToolboxWindow.Object;
                    busy = false;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("application is busy"))
                    {
                        busy = true;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        Marshal.ReleaseComObject(dte);
                        System.Console.WriteLine(ex.Message);
                        return 1;
                    }
                }
            } while (busy);

            // Find if it is busy on getting Tab name to be deleted.
            busy = false;
            ToolBoxTab Tab = null;
            do
            {
                try
                {
                    // Find status of Toolbox. If it is busy, it throw an exception.
                    Tab = ToolboxCS.ToolBoxTabs.Item(TabName);
                    busy = false;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("application is busy"))
                    {
                        busy = true;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        Marshal.ReleaseComObject(dte);
                        System.Console.WriteLine(ex.Message);
                        return 1;
                    }
                }
            } while (busy);

            // Find if it's busy on setting the focus to Tab to be deleted.
            busy = false;
            do
            {
                try
                {
                    // Move the focus to Tab to be deleted.
                    Tab.Activate();
                    busy = false;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("application is busy"))
                    {
                        busy = true;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        Marshal.ReleaseComObject(dte);
                        System.Console.WriteLine(ex.Message);
                        return 1;
                    }
                }
            } while (busy);

            // Find if it's busy on deleting Tab.
            busy = false;
            do
            {
                try
                {
                    // Delete Tab
                    Tab.Delete();
                    busy = false;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("application is busy"))
                    {
                        busy = true;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        Marshal.ReleaseComObject(dte);
                        System.Console.WriteLine(ex.Message);
                        return 1;
                    }
                }
            } while (busy);


            // Check if Tab to be deleted already. Otherwise, throw an error.
            do
            {
                try
                {
                    // After Delete, looking the tab up again should fail. A non-null result means
                    // the delete did not take effect, and the method returns 1. An exception that
                    // is not a busy error counts as success.
                    Tab = ToolboxCS.ToolBoxTabs.Item(TabName);
                    if (Tab != null)
                    {
                        // If Tab is not worked correctly, it doesn't delete.
                        Marshal.ReleaseComObject(dte);

                        System.Console.WriteLine("Unable to delete " + TabName);

                        return 1;
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("application is busy"))
                    {
                        busy = true;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        busy = false;
                    }
                }
            } while (busy);


            // Uninstall does not call Quit on the instance it started. It only releases the COM
            // reference.
            Marshal.ReleaseComObject(dte);
            System.Console.WriteLine("Uninstallation successfully completed.");

            return 0;
        }

        /// <summary>
        /// Used to registry OLE message filter
        /// </summary>
        private void Register()
        {
            IOleMessageFilter newFilter = this;
            IOleMessageFilter oldFilter;
            // Registering this object makes COM route rejected calls to the development
            // environment through RetryRejectedCall. It must happen before any DTE object is
            // created, and it is tied to the calling thread.
            CoRegisterMessageFilter(newFilter, out oldFilter);
        }

        /// <summary>
        /// Used to unregister OLE message filter
        /// </summary>
        private void Revoke()
        {
            IOleMessageFilter newFilter = null;
            IOleMessageFilter oldFilter;
            // Passing null restores the default COM behaviour. Main calls this once after the
            // install or uninstall work is done.
            CoRegisterMessageFilter(newFilter, out oldFilter);
        }

        #region IOleMessageFilter
        /// <summary>
        /// Accepts the incoming COM call.
        /// </summary>
        public int HandleInComingCall(int dwCallType,
        IntPtr hTaskCaller,
        int dwTickCount,
        IntPtr lpInterfaceInfo)
        {
            // A value of 0 accepts every incoming call as handled.
            return 0;
        }

        /// <summary>
        /// If it's busy, call again
        /// </summary>
        /// <returns>If it needs a retry, return waiting time to retry (ms),
        /// otherwise return -1 to cancel and to ignore</returns>
        public int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount,
        int dwRejectType)
        {
            // A reject type of 2 means the server asked the caller to retry later. Returning 200
            // tells COM to retry the same call after 200 ms. Returning -1 for any other reject
            // cancels the call, which then surfaces as an exception in the caller.
            if (dwRejectType == 2)
            {
                return 200;
            }
            return -1;
        }

        public int MessagePending(IntPtr hTaskCallee,
        int dwTickCount, int dwPendingType)
        {
            // A value of 2 lets COM carry on with default message processing while an outgoing
            // call is waiting, instead of cancelling the call.
            return 2;
        }
        #endregion
    }

    /// <summary>
    /// The interface identifier and IUnknown layout must match the COM IOleMessageFilter definition
    /// exactly, or CoRegisterMessageFilter gets an object it cannot call.
    /// </summary>
    [ComImport(), Guid("00000016-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleMessageFilter
    {
        /// <summary>
        /// PreserveSig keeps the int return value as the raw result COM reads, instead of turning
        /// it into an HRESULT exception.
        /// </summary>
        [PreserveSig]
        int HandleInComingCall(
        int dwCallType,
        IntPtr hTaskCaller,
        int dwTickCount,
        IntPtr lpInterfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(
        IntPtr hTaskCallee,
        int dwTickCount,
        int dwRejectType);

        [PreserveSig]
        int MessagePending(
        IntPtr hTaskCallee,
        int dwTickCount,
        int dwPendingType);
    }
}
