/*
 * Holds process-wide settings and state as static fields on one class. These cover product naming,
 * USB vendor and product IDs, a server query string, firmware and image bytes, version and date
 * strings, update endpoints and user-facing messages. Apart from field initialisers no code runs
 * here, so any part of the program can read or overwrite these values at any time and the last
 * write wins. Static initialisers run in textual order, which is why ServerAction can already use
 * Product_Name_AP.
 */
using PROTOCOL;
using System;
using System.IO.Ports;

namespace X360_Controller
{
    public class Global
    {
        //===============================================================
        //版本控制開始
        //===============================================================
        /// <summary>
        /// 【軟體版號控制】二 => 產品名稱
        /// </summary>
        public static String Product_Name = "Quad Remote";
        /// <summary>
        /// Short product code, read at type initialisation to build ServerAction.
        /// </summary>
        public static String Product_Name_AP = "Q";
        public static String Product_Name_FileFiter = "";
        //===============================================================
        //版本控制結束
        //===============================================================


        //===============================================================
        //3000 使用
        //===============================================================
        public static ushort BT_VendorID = 49745;//原3000使用為49738
        /// <summary>
        /// These IDs are written in decimal. In hex, 49745 is 0xC251, 4868 is 0x1304, 4867 is
        /// 0x1303 and 4869 is 0x1305, which is how tools that display hex IDs will list them.
        /// </summary>
        public static ushort BT_ProductID = 4868;//原3000使用為4865 (4865 => 舊版3000 Bootloader; 4866 => 新版3000 Bootloader; 4867 => 3300 Bootloader)
        public static ushort BT_ProductID_X = 4867;
        public static ushort BT_ProductID_Quad = 4869;
        /// <summary>
        /// Evaluated once when the class initialises, giving "production=controller+p_type=Q".
        /// Assigning Product_Name_AP later does not change this string.
        /// </summary>
        public static String ServerAction = "production=controller+p_type=" + Product_Name_AP;
        //===============================================================
        //3000 使用結束
        //===============================================================
        //===============================================================
        //檔案選取位置
        //===============================================================
        public static string ServerFileName = "";
        //===============================================================
        //檔案選取位置
        //===============================================================
        //===============================================================
        //記錄內建FW及映像檔資料
        //===============================================================        
        public static byte[] BinaryData_FW = null;//記錄內建燒錄時的FW bin檔
        /// <summary>
        /// Both byte arrays start as null, so any reader must check for null before use.
        /// </summary>
        public static byte[] BinaryData_Img = null;//記錄內建燒錄時的Img bin檔
        public static int ByteLength = 54; //判斷使用
        //===============================================================
        //記錄內建FW及映像檔資料
        //===============================================================
        //===============================================================
        //記錄內建 FW/IMG資料
        //===============================================================
        public struct SW_Program
        {
            /// <summary>
            /// These fields are static even though they sit inside a struct.
            /// Global.SW_Program.Version, and likewise the fields of SW_Server and FW_Server, are
            /// single program-wide values, and a struct instance would carry no data.
            /// </summary>
            public static String Version = "";
            public static String date = "";
        }
        public struct SW_Server
        {
            public static String Version = "";
            public static String date = "";
        }
        public struct FW_Server
        {
            public static String Version = "";
            public static String date = "";
        }
        //===============================================================
        //記錄內建 FW/IMG資料
        //===============================================================

        //===============================================================
        //記錄選取 FW/IMG資料
        //===============================================================
        public static String Model_AP = "";
        /// <summary>
        /// 目前選取的檔案名稱
        /// </summary>
        public static string FileName = "";
        public static String ServerVersion = "";
        /// <summary>
        /// 目前選取檔案解析出來的版本號
        /// </summary>
        public static String SelectServerVersion = "";
        /// <summary>
        /// Starts empty, like every version and date string in this class, until some other code
        /// assigns it.
        /// </summary>
        public static String SelectServerDate = "";
        /// <summary>
        /// 產品名稱版號(軟體使用，如Version、日期等)
        /// </summary>
        public static string ProductVersion = "";
        /// <summary>
        /// 產品型號-顯示於燒錄PC LOG(Boot Mode或OTA)
        /// </summary>
        public static string Model_Name = "";
        /// <summary>
        /// 產品當前韌體或映像檔資訊顯示使用-暫時使用在Device info
        /// </summary>
        public static string Display_Name = "";
        /// <summary>
        /// 產品內部韌體版本號
        /// </summary>
        public static string BuildIn_Version = "";
        /// <summary>
        /// 產品內部韌體日期
        /// </summary>
        public static string BuildIn_date = "";
        /// <summary>
        /// 產品內部映像檔資訊顯示
        /// </summary>
        public static string File_FW_Version = "";
        /// <summary>
        /// 產品內部映像檔資訊顯示
        /// </summary>
        public static string File_Img_Version = "";

        //===============================================================
        //記錄選取 FW/IMG資料
        //===============================================================

        //===============================================================
        //自動更新所使用
        //===============================================================
        /// <summary>
        /// 在ota.cs使用，當會判斷當前是選擇內建檔或是USB或是遠端，並決定下線更新碼的字串
        /// </summary>
        public static String select_method = "";
        //===============================================================
        //自動更新所使用
        //===============================================================

        //===============================================================
        //更新工具存放路徑與版本資訊 
        //===============================================================
        public static String Comparison_Update_Path = "";
        /// <summary>
        /// Starts empty together with Comparison_Update_Path, and nothing in this class links the
        /// two values.
        /// </summary>
        public static String Comparison_Update_Version = "";
        //===============================================================
        //更新工具存放路徑與版本資訊 
        //===============================================================

        //===============================================================
        //網路連線與網路連線更新網址訊息               
        //===============================================================
        public static bool Internet_flag = false;//網路連接成功則=true ; 網路連接不成功則=false
        /// <summary>
        /// 用來回復目前FW/IMG版本(新版韌體版次 - 不一定是是最新版)
        /// </summary>
        public static String FOTA_new = "http://fota.example/check_fota.php?action=new&";
        /// <summary>
        /// 用來回復目前FW/IMG版本(全部版次)
        /// </summary>
        public static String FOTA_history = "http://fota.example/check_fota.php?action=history&";
        //===============================================================
        //網路連線與網路連線更新網址訊息               
        //===============================================================

        /// <summary>
        /// 用來顯示Firmware Update Tool.exe可更新訊息。
        /// </summary>
        public static String UpdateToolMessage = "Newer version of the Firmware Update Tool.exe\n is available. Do you want to update it?";
        /// <summary>
        /// 用來顯示Updating中訊息。
        /// </summary>
        public static String UpdatingMessage = "DO NOT remove power or USB cable";
    }
}
