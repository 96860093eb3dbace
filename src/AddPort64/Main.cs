/*
 * Installs a network printer port from command-line arguments, in a form that does its whole job
 * in its Load handler and then ends the process with exit code 0 on success or 1 on a failed step.
 * Main_Load parses nine arguments into fields and stops the print spooler. While it is stopped,
 * two port-monitor files are copied from an x64 or x32 folder beside the executable into the
 * system folder, and then the spooler is started again. If the monitor is not yet listed under the
 * registry Monitors key, it is registered with AddMonitor. An Xcv handle to the monitor then
 * receives an "AddPort" request built from the parsed fields, so every later step depends on
 * parsing running first.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics; //Process
using Microsoft.Win32;
using System.Drawing;
using System.Threading;
using System.ServiceProcess;
using System.IO;
using System.Reflection; //ランタイム情報取得


namespace AddPort64
{
	#pragma warning disable 0169, 0219
    public class Main : Form
    {

        //字下げ：WYSIWYG

        /*-------------------------------------------------------------------------
        + 定数プロトタイプ定義区間開始
        -------------------------------------------------------------------------*/
        //  ANSI ユニコードを区別しません。
        //  ■関数名が小文字のaで終わる場合は ANSI コードです。
        //  ■小文字のw で終わる場合、ユニコード バージョンです。
        //  ■winspool.drv はプロパティシートに必要です。
        //  ■関数名は文字列Aが追加される場合、ANSIコードがサポートされ、
        //  ■文字列で終わる場合は、Wは、ユニコード バージョンがサポートされています。

        /************************************************************************
        ポートの定義
        ************************************************************************/
        public static class define
        {
            // Constant Definitions
            public const uint GRPR_TYPE_TCPIP = 0x00000004;
            //プリントキュー
            public const uint RTPR_PROTOCOL_RAW_TCPIP = 0;
            public const uint RTPR_PROTOCOL_LPR_TCPIP = 0x00000001;

            /// <summary>
            /// Written by AddPrinterLANPort into ConnectTimeout and the COMMTIMEOUTS constants;
            /// because both multipliers are set to 0, each total timeout is exactly its constant.
            /// </summary>
            public const uint RTPR_TIMEOUT4CONNECT = 500;
            public const uint RTPR_TIMEOUT4WRITE = 5000;
            public const uint RTPR_TIMEOUT4READ = 500;

            /// <summary>
            /// Default LPR and raw ports; the port actually written comes from the fifth argument.
            /// </summary>
            public const uint RTPR_DSTPORT_LPR_TCPIP = 515;
            public const uint RTPR_DSTPORT_RAW_TCPIP = 9100;
        }
        /*-------------------------------------------------------------------------
        + 定数プロトタイプ定義区間終了
        -------------------------------------------------------------------------*/
        /*-------------------------------------------------------------------------
        + API 関数プロトタイプ定義区間開始
        -------------------------------------------------------------------------*/
        [DllImport("winspool.drv", EntryPoint = "AddMonitor", SetLastError = true,
                                   CharSet = CharSet.Auto)]
        private static extern int AddMonitor(string pName,
                                             uint Level,
                                             ref MONITOR_INFO_2 pMonitors);
        /*---------------------------
        プリンタポートマニュピュレート用
        ---------------------------*/
        [DllImport("winspool.drv", EntryPoint = "XcvDataW", SetLastError = true)]
        private static extern bool XcvData(IntPtr hXcv,
                                           [MarshalAs(UnmanagedType.LPWStr)] string pszDataName,
                                            IntPtr pInputData,
                                            uint cbInputData,
                                            IntPtr pOutputData,
                                            uint cbOutputData,
                                            out uint pcbOutputNeeded,
                                            out uint pwdStatus);
        /// <summary>
        /// With the name ",XcvMonitor &lt;monitor&gt;" this opens an Xcv handle to a port monitor
        /// rather than a printer; it returns 0 on failure.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true)]
        private static extern int OpenPrinter(string pPrinterName,ref IntPtr phPrinter,PRINTER_DEFAULTS pDefault);
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter")]
        private static extern int ClosePrinter(IntPtr hPrinter);
        //TCP/IPの構造体
        //WinSock Interface データ構造体
        [StructLayout(LayoutKind.Sequential)]
        public struct WSADATA
        {
            public Int16 wVersion;
            public Int16 wHighVersion;
            /// <summary>
            /// ByValTStr strings are inline fixed buffers, here 257 and 129 characters, so they
            /// count toward the marshaled size that becomes cbSize.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256 + 1)]
            public string szDescription;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128 + 1)]
            public string szSystemStatus;
            public Int16 iMaxSockets;
            public Int16 iMaxUdpDg;
            public IntPtr lpVendorInfo;
        }
        //TCP/IPポートの情報(RAWベース)
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DVOP_TCPIP
        {
            /// <summary>
            /// Fields are sequential and marshaled by value, so their order and fixed sizes decide
            /// the byte offsets the monitor reads; reordering or resizing any of them shifts
            /// everything after it.
            /// </summary>
            public WSADATA WsaData;
            /// <summary>
            /// AddPrinterLANPort leaves this unset and puts the address from the first argument
            /// into szHostAddress instead.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15 + 1)]
            public string szIPAddress;
            public uint dwProtocol;
            public uint ConnectTimeout;
            public COMMTIMEOUTS Timeout;
            public uint dwReadPortNumber;
            /// <summary>
            /// Having no MarshalAs, this string is marshaled as a pointer rather than inline; it is
            /// left null here.
            /// </summary>
            public string lpPrinterName;
            public uint dwWritePortNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31 + 1)]
            public string QueueName;
            /// <summary>
            /// bool fields without MarshalAs marshal as 4-byte Win32 BOOL values.
            /// </summary>
            public bool bDataSpooling;
            public bool bSNMPEnabled;
            public uint dwSNMPDeviceIndex;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32 + 1)]
            public string szSNMPCommunityName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 58 + 1)]
            public string szHostAddress;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DVOP_FILE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15 + 1)]
            public string szPrefix;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15 + 1)]
            public string szExtension;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 213 + 1)]
            public string szDir;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bUseDefaultFileName;
        }
        /// <summary>
        /// dwType tells which member applies, but the members follow one another rather than
        /// overlapping, so dvopTCPIP sits after dvopNULL and a full DVOP_FILE even for a TCP/IP
        /// port.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct _PROPDATA
        {
            public uint dwType;
            public uint dvopNULL;
            public DVOP_FILE dvopFILE;
            public DVOP_TCPIP dvopTCPIP;
        }
        /// <summary>
        /// Layout for AddMonitor level 2; CharSet.Auto matches the CharSet of that import.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITOR_INFO_2
        {
            public string pName;
            public string pEnvironment;
            public string pDLLName;
        }
        //ポートのコンフィグ用
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct GR_PORT_DATA_1
        {
            /// <summary>
            /// Holds the port name from the second argument, inline in 64 characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 63 + 1)]
            public string szPortName;
            public uint dwVersion;
            public uint dwObjCode;
            public uint cbSize;
            public _PROPDATA prop;
        }

        /// <summary>
        /// Declared as a class so that passing it by value to OpenPrinter marshals a pointer to the
        /// structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class PRINTER_DEFAULTS
        {
            public string pDatatype; //Must be null
            public IntPtr pDevMode; //Must be null
            public int DesiredAccess; //Must be one fo th efollowing
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct COMMTIMEOUTS
        {
            public uint ReadIntervalTimeout;
            public uint ReadTotalTimeoutMultiplier;
            public uint ReadTotalTimeoutConstant;
            public uint WriteTotalTimeoutMultiplier;
            public uint WriteTotalTimeoutConstant;
        }
        /*-------------------------------------------------------------------------
        + API 関数プロトタイプ定義区間終了
        -------------------------------------------------------------------------*/
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Filled once by Main_Load from the command line and read by the later steps.
        /// </summary>
        private string IPaddressNum;
        private string PortName;
        private uint ProtocolNum;
        private uint PortNumber;
        private string QueName;
        /// <summary>
        /// Used as the registry subkey name, the AddMonitor name and part of the XcvMonitor open
        /// string.
        /// </summary>
        private string szMonitor;
        private string LngSpecName;

        public Main()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The only behaviour wired here is Load to Main_Load, so all work happens when the form is
        /// first shown.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(176, 43);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Main";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "AddPort";
            this.Load += new System.EventHandler(this.Main_Load);
            this.ResumeLayout(false);
        }
        /*-------------------------------------------------------------------------
        + メインフォームロード開始
        -------------------------------------------------------------------------*/
        string[] PMFiles = new string[2];
        private void Main_Load(object sender, EventArgs e)
        {
            // args[0] is the program path, so the nine values used here are args[1] to args[9].
            // Fewer arguments, or a non-numeric protocol or port, throw before anything is
            // changed.
            string[] args = Environment.GetCommandLineArgs();
            foreach (string s in args)
            {
                Console.WriteLine(s);
            }

            //文字列の分割
            IPaddressNum = args[1];
            PortName = args[2];
            //アンダースコアをスペースに置き換え
            szMonitor = args[3].Replace("_", " ");
            // Negative values, or values above 4294967295, throw as well.
            ProtocolNum = Convert.ToUInt32(args[4]);
            PortNumber = Convert.ToUInt32(args[5]);
            QueName = args[6];
            // Only the exact argument None means no queue; it becomes an empty queue name.
            if(QueName.CompareTo("None") == 0){
                QueName = "";
            }

            // Plain file names, looked up in the x64 or x32 source folder and written to the
            // system folder; the first one is also the DLL name given to AddMonitor.
            PMFiles[0] = args[7];
            PMFiles[1] = args[8];

            LngSpecName = args[9];

            // SpoolerControll returns true in every case, so Check carries no result from those
            // calls.
            bool Check = true;

            /* スプーラー保護リブート */
            Check = SpoolerControll(0);
            // Copying happens while the spooler is stopped, and the spooler is restarted before
            // the copy result is checked, so a failed copy still exits with the spooler running.
            bool Copied = PMFileCopy();
            Check = SpoolerControll(1);
            if (!Copied)
            {
                Environment.Exit(1);
            }

            // An already registered monitor skips AddMonitor; otherwise a failed registration
            // exits with code 1 before any port is created.
            Check = Search_PortMonitor(szMonitor);
            if (!Check)
            {
                Check = RegistPortMonitor();
                if (!Check)
                {
                    Environment.Exit(1);
                }
            }

            Check = AddPrinterLANPort();

            if (Check)
            {
                Environment.Exit(0);
            }else{
                Environment.Exit(1);
            }
        }
        //ポートモニタがレジストリにあるか確認
        private bool Search_PortMonitor(string PMName) {
            RegistryKey rKey = null;

            // Opens HKLM\SYSTEM\CurrentControlSet\Control\Print\Monitors read-only; the monitor
            // counts as installed when a subkey with exactly its name exists, and registry names
            // compare case-insensitively.
            rKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM").
                OpenSubKey("CurrentControlSet").
                OpenSubKey("Control").
                OpenSubKey("Print").
                OpenSubKey("Monitors");

            if (rKey != null)
            {
                rKey = rKey.OpenSubKey(PMName);
                if (rKey != null)
                {
                    return true;
                }
            }

            return false;
        }
        //ポートモニタをシステムディレクトリへコピーする
        private bool PMFileCopy(){
            bool Check;

            // 設定ファイルが格納されているフォルダのパス
            string DataFilePath = Application.StartupPath;


            //システムが64bitならx64ディレクトリ/、32bitの場合x32ディレクトリ/
            if (Is64bitOS())
            {
                // Example: with a startup folder of C:\Tools on a 64-bit system, the source files
                // are read from C:\Tools\x64.
                DataFilePath = Path.Combine(DataFilePath, "x64");
            }
            else
            {
                DataFilePath = Path.Combine(DataFilePath, "x32");
            }

            string[] SourceFilePath = new string[2];
            SourceFilePath[0] = Path.Combine(DataFilePath, PMFiles[0]);
            SourceFilePath[1] = Path.Combine(DataFilePath, PMFiles[1]);

            //コピー先を用意する
            string DestinationFilePath;

            /* これらはシステムの最適化されたディレクトリへのパス */
            //コピー先フォルダのパスを取得する
            DestinationFilePath = System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.System);

            //コピー先のディレクトへ
            Stopwatch stopwatch = Stopwatch.StartNew();
            
            // The stopwatch starts once before this loop, so both files share one 30-second retry
            // budget; if the first file needs 25 s of retries, the second has about 5 s left.
            for (int i = 0; i < PMFiles.Length; i++)
            {

                while (true)
                {
                    try
                    {
                        string DestinationFile = System.IO.Path.Combine(DestinationFilePath, PMFiles[i]);
                        // Overwrite is on, and the copy is retried at once with no pause until it
                        // succeeds or the budget runs out. Attributes are then reset to Normal, so
                        // a read-only flag inherited from the source cannot block a later
                        // overwrite.
                        File.Copy(SourceFilePath[i], DestinationFile, true);
                        File.SetAttributes(DestinationFile, System.IO.FileAttributes.Normal);

                        Check = true;

                    }
                    catch (Exception)
                    {
                        Check = false;
                    }
                    if (Check)
                    {
                        break;
                    }else{
                        //30秒間待機
                        if (stopwatch.ElapsedMilliseconds <= 30000)
                        {
                            continue;
                        }else{
                            // Reaching this point can leave the first file already replaced while
                            // the second is not.
                            return false;
                        }
                    }
                }

            }
            return true; 
        }
        //ポートモニタを登録する
        private bool RegistPortMonitor()
        {
            MONITOR_INFO_2 pMonitorInfo;

            pMonitorInfo = new MONITOR_INFO_2();
            pMonitorInfo.pName = szMonitor;
            pMonitorInfo.pEnvironment = null;
            // Only the file name is given, and AddMonitor looks for the DLL in the system folder,
            // which is where PMFileCopy put it. The null pName and pEnvironment mean the local
            // machine and its current environment.
            pMonitorInfo.pDLLName = PMFiles[0];

            try
            {
                // AddMonitor returns 0 on failure, for example when the DLL cannot be loaded;
                // level 2 must match the MONITOR_INFO_2 layout.
                if (AddMonitor(null, 2, ref pMonitorInfo) == 0)
                {
                    return false;
                }
            }catch(Exception){
                return false;
            }

            return true;

        }
        //プリンタポートの作成 
        private bool AddPrinterLANPort()
        {
            //OpenPrinterのオプションの構造体
            PRINTER_DEFAULTS pDefault = new PRINTER_DEFAULTS();

            pDefault.pDatatype = null;
            pDefault.pDevMode = IntPtr.Zero;
            pDefault.DesiredAccess = 1; //①アクセス方法 ServerAccess

            GR_PORT_DATA_1 gr_Port_Data;
            gr_Port_Data = new GR_PORT_DATA_1();
            IntPtr hWindowsPrintPort = IntPtr.Zero;
            //スプーラーサービスからポートモニタへのハンドルを取得
            int bolchk = OpenPrinter(",XcvMonitor " + szMonitor, ref hWindowsPrintPort, pDefault);
            // No handle was opened, so the method returns without calling ClosePrinter.
            if (bolchk == 0)
            {
                return false;
            }
            gr_Port_Data.szPortName = PortName; //③ポートの名前

            //-----------IP Address をセットする-----------
            gr_Port_Data.prop.dvopTCPIP.szHostAddress = IPaddressNum; //②IPアドレス
            //--------------------------------------------

            gr_Port_Data.dwVersion = 1;
            gr_Port_Data.dwObjCode = 0x00008940;
            // Marshal.SizeOf depends only on the type layout, so the size is the same before and
            // after the fields below are filled in.
            gr_Port_Data.cbSize = (uint)Marshal.SizeOf(gr_Port_Data);
            gr_Port_Data.prop.dwType = define.GRPR_TYPE_TCPIP;
            gr_Port_Data.prop.dvopTCPIP.WsaData.wVersion = 0x0202;
            gr_Port_Data.prop.dvopTCPIP.WsaData.wHighVersion = 0x0202;
            gr_Port_Data.prop.dvopTCPIP.WsaData.szDescription = "WinSock 2.0";
            gr_Port_Data.prop.dvopTCPIP.WsaData.szSystemStatus = "Running";
            gr_Port_Data.prop.dvopTCPIP.ConnectTimeout = define.RTPR_TIMEOUT4CONNECT;
            gr_Port_Data.prop.dvopTCPIP.Timeout.WriteTotalTimeoutConstant =
                define.RTPR_TIMEOUT4WRITE;
            gr_Port_Data.prop.dvopTCPIP.Timeout.ReadTotalTimeoutConstant =
                define.RTPR_TIMEOUT4READ;
            // With zero multipliers the totals do not grow with data length: writes time out after
            // 5000 and reads after 500.
            gr_Port_Data.prop.dvopTCPIP.Timeout.ReadTotalTimeoutMultiplier = 0;
            gr_Port_Data.prop.dvopTCPIP.Timeout.WriteTotalTimeoutMultiplier = 0;
            gr_Port_Data.prop.dvopTCPIP.dwReadPortNumber = 0; //なしでOK
            gr_Port_Data.prop.dvopTCPIP.bDataSpooling = false;//なしでOK
            gr_Port_Data.prop.dvopTCPIP.szSNMPCommunityName = "public";//なしでOK 
            gr_Port_Data.prop.dvopTCPIP.bSNMPEnabled = false;//なしでOK
            gr_Port_Data.prop.dvopTCPIP.dwSNMPDeviceIndex = 1;//なしでOK

            //④RAW印刷 or LPR印刷(⑤ポート番号)
            gr_Port_Data.prop.dvopTCPIP.dwProtocol = ProtocolNum;
            // For example, 9100 for raw printing or 515 for LPR, as passed in the fifth argument.
            gr_Port_Data.prop.dvopTCPIP.dwWritePortNumber = PortNumber;

            //⑥キュー名
            gr_Port_Data.prop.dvopTCPIP.QueueName = QueName;

            /*ここから先は触るな*/
            uint dwNeeded;
            uint dwStatus;
            
            /*------
            + 構造体設定
            -------*/
            //構造体を不変領域に置く 解放予約OK
            IntPtr structptr = Marshal.AllocCoTaskMem(Marshal.SizeOf(gr_Port_Data));
            //構造体から不変領域へ渡す
            Marshal.StructureToPtr(gr_Port_Data, structptr, false);


            // The finally block closes the Xcv handle and frees the unmanaged copy on success, on
            // failure and if XcvData throws.
            try {
                // No output buffer is requested, and only the function's return value decides the
                // result; dwStatus from the monitor is not inspected.
                if (!XcvData(hWindowsPrintPort,
                          "AddPort",
                          structptr,
                          (uint)Marshal.SizeOf(gr_Port_Data),
                          IntPtr.Zero,
                          0,
                          out dwNeeded,
                          out dwStatus))
                {
                    return false;
                }else{
                    return true;
                }
            }
            finally
            {
                ClosePrinter(hWindowsPrintPort);
                Marshal.FreeCoTaskMem(structptr);
            }
        }

        /// <summary>
        /// 0 stops and 1 starts the local "spooler" service, and any other value does nothing.
        /// WaitForStatus has no timeout, so the call blocks until the state is reached. A service
        /// already in StopPending is not sent Stop again but is still waited on until Stopped.
        /// </summary>
        private bool SpoolerControll(int num)
        {
            ServiceController controller = new ServiceController("spooler", ".");

            if (num == 0) {
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    controller.Stop();
                }
                controller.WaitForStatus(ServiceControllerStatus.Stopped);
            }else if(num == 1){
                if (controller.Status == ServiceControllerStatus.Stopped)
                {
                    controller.Start();
                }
                controller.WaitForStatus(ServiceControllerStatus.Running);
            }

            return true;
        }


        /// <summary>
        /// Reading PROCESSOR_ARCHITECTURE at machine level reflects the operating system, so a
        /// 32-bit process on 64-bit Windows still gets true. A missing value, or x86, selects the
        /// x32 folder, and a non-NT platform always returns false.
        /// </summary>
        private bool Is64bitOS()
        {
            //OSのプラットフォームチェック
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                //インストール時に設定された64bit版では、x86以外の値に
                string arch = Environment.GetEnvironmentVariable(
                    "PROCESSOR_ARCHITECTURE",
                    EnvironmentVariableTarget.Machine);
                if (arch == null || arch == "x86")
                {
                    return false;
                }else{
                    return true;
                }
            }

            return false;
        }

    }
    /*-------------------------------------------------------------------------
    + メインフォームロード終了
    -------------------------------------------------------------------------*/
    #pragma warning restore 0169, 0219
}
