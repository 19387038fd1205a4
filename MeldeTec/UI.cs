/*
 * Holds all user-visible text as public static strings that start in English, and switches them to
 * Traditional or Simplified Chinese at startup. Init reads the thread's current culture once and
 * keeps it for the Info property. For LCID 1028 or 2052 it runs one of the two private locale
 * methods, which overwrite the string fields in place. Code that builds text reads these fields
 * when it runs, as WindowsPrinter.PrintPage does, so Init has to run before any text is captured.
 * RunOnUIThread is a separate helper that moves an action onto a control's own thread.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace MeldeTec
{
    /// <summary>
    /// All members are static or const, so the class is used by name and never instantiated; its
    /// fields form one process-wide string table.
    /// </summary>
    public class UI
    {
        /// <summary>
        /// The version and driver values are const, so the locale methods cannot change them and
        /// they read the same in every language; PrintPage writes the two driver values onto its
        /// test page.
        /// </summary>
        public const string ProgramVersion = "v1.705d";
        public const string WinPntDrvVersion = "1.0.0.13";
        public const string WinPntDrvDate = "2022/7/25";

        /// <summary>
        /// These fields are plain static strings, not readonly, because the locale methods assign
        /// over them. Several end in a space or colon because a value is appended directly after
        /// them, as PrintPage does with PntTest_Port and the port name.
        /// </summary>
        public static string SharePrinterWith = "Share Printer with ";
        /// <summary>
        /// A \n inside a caption splits it onto two lines; the Chinese versions keep some of these
        /// breaks, drop others and add new ones.
        /// </summary>
        public static string ButtonAddWinPrinter = "Install\nPrinter";
        public static string ButtonAddVirtualPrinter = "Virtual\nDevice";
        public static string ButtonDelPrinter = "Delete Device";
        public static string ButtonSharePrinter = "Share\nPrinter";
        public static string ButtonExit = "Exit";
        public static string ButtonFont = "Font Setup";
        public static string ButtonCodePage = "Default Code Page";
        public static string ButtonChangePort = "Change Port Number";
        public static string ButtonPntPanel = "Printer Setup";
        public static string ButtonPntPage = "Print test page";
        public static string ButtonFind = "Find new Printers";
        public static string ButtonAdd = "Add";
        public static string ButtonRefresh = "Refresh";
        public static string ChkBoxShowVpnt = "Show Virtual Printer";
        public static string SendToPrinter = "Send test page to printer";
        public static string ProgramName = "Quanotra POS Device Management";
        public static string NeedSelectPrinter = "You need to select a printer";
        public static string PrinterOnly = "Only printer device can be print";
        public static string MessageError = "Error";
        public static string NotPrimaryPrinter = "Only primary printer can be shared";
        public static string NotPrinterDevice = "Only printer device can be shared";
        public static string AlreadySharePrinter = "Shared printer already exists";
        public static string DeleteSharedPrinterFirst = "Delete shared printer first";
        public static string InstallSharePrinter = "Install Share Printer...";
        public static string InstallNetPrinter = "Install Net Printer...";
        public static string AskExit = "Do you want exit?";
        public static string InstallOK = "Install OK!";
        public static string InstallBAD = "Install failure!";
        public static string InstallTO = "Install to ";
        public static string DefaultCodePage = "Default CodePage:";
        public static string AskDeletePrinter = "Do you want delete ";
        public static string MessageQuestion = "Question";
        public static string StringOn = " on ";
        public static string TitleDeviceNotFound = "No Printer Found";
        /// <summary>
        /// The \n characters put the two numbered steps on separate lines, and the spaces after the
        /// second one indent the wrapped part of step 2.
        /// </summary>
        public static string ErrorDeviceNotFound = "1.Please connect the printer to the device\n2.Make sure the switch on the\n  printer is turned on.";

        public static string AutoInstallForm_btInstallAll = "Click to install all drivers";
        public static string AutoInstallForm_btInstall = "Click to install drivers";
        public static string AutoInstallForm_btCancel = "Cancel install";
        public static string AutoInstallForm_Title = "Quanotra Printer install menu";
        public static string AutoInstallForm_lbTop1 = "1.Please connect the printer to the device";
        public static string AutoInstallForm_lbTop2 = "2.Quanotra printers have been found as follows:";
        public static string AutoInstallForm_lbBottom = "Do you want to install all the above driver with one click?";
        public static string AutoInstallForm_cbWinDrv = "Install Windows printer driver only";
        public static string MessageInformation = "Information";
        public static string AutoInstallForm_InstallOK = "";

        public static string ErrorChangeVpntOnly = "Only virtual devices can be changed";
        public static string ErrorShareVpntOnly = "Only virtual devices can be shared";

        public static string TitleAddWinPnt = "Add Windows Printer    Driver Version : ";
        public static string TitleAddVirtualDevice = "Add Virtual Device";

        /// <summary>
        /// PntTest_ fields label the printed test page; PrintPage uses PntTest_Start, PntTest_Port,
        /// PntTest_NetPrinter, PntTest_Width, PntTest_Dot and PntTest_End. PntTest_Width followed
        /// by a number and PntTest_Dot reads as a width in dots.
        /// </summary>
        public static string PntTest_Title = "Printer Test";
        public static string PntTest_Start = "Print a test page";
        public static string PntTest_End = "== Finish printing test page ==";
        public static string PntTest_Done = "Complete the test page print";
        public static string PntTest_Error = "Failed to print test page! The printer is offline.";
        public static string PntTest_Model = "Model:";
        public static string PntTest_Port = "Port:";
        public static string PntTest_NetPrinter = "Net Printer IP:";
        public static string PntTest_Width = "Printer Width:";
        public static string PntTest_Dot = " Dot";
        public static string PntTest_DriverName = "Driver Name";
        public static string PntTest_URL = "https://www.printer-site.example/printer";
        public static string PntTest_QRCODE = "Enter the Quanotra Printer website";
        public static string PntTest_OK = "OK";
        public static string PntTest_Failed = "Error!:";

        /// <summary>
        /// Both the WpntTest_ and WPntTest_ spellings exist, so check the case when referencing
        /// them. PrintPage appends each value straight after its label, for example WpntTest_DPI
        /// followed by " (203x203) DPI".
        /// </summary>
        public static string WpntTest_Title = "Windows printer test";
        public static string WpntTest_Date = "Date:";
        public static string WpntTest_Name = "Printer name:";
        public static string WpntTest_DPI = "Resolution:";
        public static string WpntTest_PageSize = "Page size:";
        public static string WPntTest_DrvVersion = "Driver Version:";
        public static string WPntTest_DrvDate = "Driver Date:";
        public static string WPntTest_Papers = "------ Paper list ------";

        /// <summary>
        /// Runs action with c as its argument on the thread that owns c. From another thread,
        /// Control.Invoke blocks the caller until the action finishes on the UI thread and rethrows
        /// any exception raised there. On the owning thread the action runs directly, so the call
        /// is synchronous either way.
        /// </summary>
        public static void RunOnUIThread(Control c, Action<Control> action)
        {
            if (c.InvokeRequired)
            {
                // The lambda wraps the Action<Control> in a parameterless Action, so Invoke needs
                // no argument array.
                c.Invoke(new Action(() => action(c)));
                return;
            }

            action(c);
        }

        /// <summary>
        /// Returns the culture recorded by Init; it is null until Init has run, because m_culture
        /// has no initializer.
        /// </summary>
        public static CultureInfo Info
        {
            get
            {
                return m_culture;
            }
        }

        /// <summary>
        /// Reads CurrentCulture of the calling thread, so call it on the thread whose culture
        /// should pick the language, and before any text is read.
        /// </summary>
        public static void Init()
        {
            m_culture = CultureInfo.CurrentCulture;

            // Switches on the Windows locale ID: 1028 is Chinese (Taiwan) and 2052 is Chinese
            // (PRC). Any other LCID, including other Chinese locales, matches no case and keeps
            // the English defaults. No branch restores English, so calling Init again under a
            // different culture leaves already-applied Chinese text in place.
            switch (m_culture.LCID)
            {
                case 1028:
                    Lang_Taiwan();
                    break;
                case 2052:
                    Lang_China();
                    break;
            }
        }

        private static CultureInfo m_culture;

        /// <summary>
        /// Overwrites the string fields with Traditional Chinese text. A field added to the English
        /// defaults needs a line here and in Lang_China, or that language shows English for it.
        /// </summary>
        private static void Lang_Taiwan()
        {
	        SharePrinterWith = "共用印表機 : ";
	        ButtonAddWinPrinter = "安裝\n印表機";
	        ButtonAddVirtualPrinter = "虛擬裝置";
	        ButtonSharePrinter = "共用印表機";
	        ButtonDelPrinter = "刪除裝置";
	        ButtonExit = "離開";
	        ButtonFont = "設置字型";
            ButtonCodePage = "設置預設\n頁碼";
            ButtonChangePort = "變更通訊埠\n連接編號";
	        ButtonPntPanel = "設置印表機";
	        ButtonPntPage = "列印測試頁";
	        ButtonFind = "尋找新的打印機";
	        ButtonAdd = "添加";
	        ButtonRefresh = "刷新";
	        ChkBoxShowVpnt = "顯示虛擬印表機";
	        SendToPrinter = "已經發送列印測試頁到印表機";
	        ProgramName = "頂尖POS設備管理程式";
	        NeedSelectPrinter = "您需要先選擇印表機";
	        PrinterOnly = "只有印表機裝置可以列印測試頁";
	        MessageError = "錯誤";
	        NotPrimaryPrinter = "需選擇主要的印表機方可進行共用";
	        NotPrinterDevice = "只有印表機裝置可進行共用";
	        AlreadySharePrinter = "已經有共用的印表機";
	        DeleteSharedPrinterFirst = "請先刪除共用的印表機";
	        InstallSharePrinter = "安裝共用印表機...";
	        InstallNetPrinter = "安裝網路裝置...";
	        AskExit = "您確定要離開本程式嗎?";
	        InstallOK = "安裝成功!";
	        InstallBAD = "安裝失敗!";
	        InstallTO = "正在進行安裝 ";
	        DefaultCodePage = "預設頁碼 : ";
	        AskDeletePrinter = "您確定要刪除 ";
	        MessageQuestion = "詢問";
            StringOn = " 於 ";

            TitleDeviceNotFound = "未檢測到印表機";
            ErrorDeviceNotFound = "１.請將印表機接入設備\n２.請確認印表機上的開關已打開";

            AutoInstallForm_btInstallAll = "點擊安裝全部驅動";
            AutoInstallForm_btInstall = "點擊安裝驅動";
            AutoInstallForm_btCancel = "取消安裝";
            AutoInstallForm_Title = "印表機驅動程式安裝作業";
            AutoInstallForm_lbTop1 = "１.請將印表機接入設備";
            AutoInstallForm_lbTop2 = "２.已找到Aclas印表機如下：";
            AutoInstallForm_lbBottom = "是否一鍵安裝上述所有驅動？";
            AutoInstallForm_cbWinDrv = "僅安裝Windows印表機驅動";
            MessageInformation = "通知";
            AutoInstallForm_InstallOK = "驅動安裝成功";

            ErrorChangeVpntOnly = "只有虛擬設備可以進行變更";
            ErrorShareVpntOnly = "只有虛擬設備可以進行共享";

            TitleAddWinPnt = "添加 Windows 印表機  驅動版本 : ";
            TitleAddVirtualDevice = "添加虛擬裝置";

            PntTest_Title = "列印測試";
            PntTest_Start = "列印測試頁開始";
            PntTest_End = "====== 列印測試頁結束 ======";
            PntTest_Done = "列印測試頁完成";
            PntTest_Error = "列印測試頁失敗! 印表機離線中";
            PntTest_Model = "型號:";
            PntTest_Port = "通訊埠:";
            PntTest_NetPrinter = "網路印表機 IP:";
            PntTest_Width = "印表機水平點數:";
            PntTest_Dot = " 點";
            PntTest_DriverName = "驅動名稱";
            PntTest_URL = "http://www.printer-site.example/goods.aspx?category_id=42";
            PntTest_QRCODE = "手機掃碼進入頂尖印表機網頁";
            PntTest_OK = "確認";
            PntTest_Failed = "列印失敗:";

            WpntTest_Title = "Windows 印表機測試";
            WpntTest_Date = "日期:";
            WpntTest_Name = "印表機名稱:";
            WpntTest_DPI = "解析度:";
            WpntTest_PageSize = "紙張大小:";
            WPntTest_DrvVersion = "驅動版本:";
            WPntTest_DrvDate = "驅動日期:";
            WPntTest_Papers = "------ 可用紙張列表 ------";
}

        /// <summary>
        /// Assigns the same fields as Lang_Taiwan, in the same order, with Simplified Chinese text.
        /// </summary>
        private static void Lang_China()
        {
            SharePrinterWith = "共享打印机 : ";
            ButtonAddWinPrinter = "安装\n打印机";
            ButtonAddVirtualPrinter = "虚拟设备";
            ButtonSharePrinter = "共享打印机";
            ButtonDelPrinter = "删除设备";
            ButtonExit = "注销";
            ButtonFont = "设置字型";
            ButtonCodePage = "设置预设\n页码";
            ButtonChangePort = "变更串口\n连接编号";
            ButtonPntPanel = "设置打印机";
            ButtonPntPage = "打印测试页";
            ButtonFind = "寻找新的打印机";
            ButtonAdd = "添加";
            ButtonRefresh = "刷新";
            ChkBoxShowVpnt = "显示虚拟打印机";
            SendToPrinter = "已经发送打印测试页到打印机";
            ProgramName = "顶尖POS设备管理程序";
            NeedSelectPrinter = "您需要先选择打印机";
            PrinterOnly = "只有打印机设备可以打印测试页";
            MessageError = "错误";
            NotPrimaryPrinter = "需选择主要的印表机方可进行共享";
            NotPrinterDevice = "只有印表机设备可进行共享";
            AlreadySharePrinter = "已经有共享的打印机";
            DeleteSharedPrinterFirst = "请先删除共享的打印机";
            InstallSharePrinter = "安装共享打印机...";
            InstallNetPrinter = "安装网路设备...";
            AskExit = "您确定要离开本程序吗?";
            InstallOK = "安装成功!";
            InstallBAD = "安装失败!";
            InstallTO = "正在进行安装 ";
            DefaultCodePage = "预设页码 : ";
            AskDeletePrinter = "您确定要删除 ";
            MessageQuestion = "询问";
            StringOn = " 于 ";

            TitleDeviceNotFound = "未检测到打印机";
            ErrorDeviceNotFound = "１.请将打印机接入设备\n２.请确认打印机上的开关已打开";

            AutoInstallForm_btInstallAll = "点击安装全部驱动";
            AutoInstallForm_btInstall = "点击安装驱动";
            AutoInstallForm_btCancel = "取消安装";
            AutoInstallForm_Title = "打印机驱动程序安装作业";
            AutoInstallForm_lbTop1 = "１.请将打印机接入设备";
            AutoInstallForm_lbTop2 = "２.已找到Aclas打印机如下：";
            AutoInstallForm_lbBottom = "是否一键安装上述所有驱动？";
            AutoInstallForm_cbWinDrv = "仅安装Windows打印机驱动";
            MessageInformation = "通知";
            AutoInstallForm_InstallOK = "驱动安装成功";

            ErrorChangeVpntOnly = "只有虚拟设备可以进行变更";
            ErrorShareVpntOnly = "只有虚拟设备可以进行共享";

            TitleAddWinPnt = "添加 Windows 打印机  驱动版本 : ";
            TitleAddVirtualDevice = "添加虚拟设备";

            PntTest_Title = "打印测试";
            PntTest_Start = "打印测试页开始";
            PntTest_End = "====== 打印测试页结束 ======";
            PntTest_Done = "打印测试页完成";
            PntTest_Error = "打印测试页失败! 打印机离线中";
            PntTest_Model = "型号:";
            PntTest_Port = "通讯端口:";
            PntTest_NetPrinter = "网路打印机 IP:";
            PntTest_Width = "打印机水平点数:";
            PntTest_Dot = " 点";
            PntTest_DriverName = "驱动名称";
            PntTest_URL = "https://www.printer-site.example/dayinji.html";
            PntTest_QRCODE = "手机扫码进入顶尖打印机网页";
            PntTest_OK = "确认";
            PntTest_Failed = "打印失败:";

            WpntTest_Title = "Windows 打印机测试";
            WpntTest_Date = "日期:";
            WpntTest_Name = "打印机名称:";
            WpntTest_DPI = "分辨率:";
            WpntTest_PageSize = "纸张大小:";
            WPntTest_DrvVersion = "驱动版本:";
            WPntTest_DrvDate = "驱动日期:";
            WPntTest_Papers = "------ 可用纸张列表 ------";
        }
    }
}
