/*
 * Provides static helpers for reading and writing INI files through the kernel32 profile
 * functions, turning switch bytes and MAC strings into display text and bytes, checking numeric
 * text, and writing daily log files under the startup folder. WriteByte and WriteStrAndByte format
 * bytes as hex and hand the text to WriteTxt, which writes to a separate comm log. WriteLog writes
 * the general log and reads the shared IsWLogAndMsg flag to decide whether to also show a message
 * box. Each log file is named by the current date and is only appended to while it holds at most
 * 1,000,000 bytes.
 */
using System;
using System.Text;

using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Security.Principal;

using Microsoft.Win32;

namespace MFuncClass
{
    public class SysClass
    {
        /// <summary>
        /// When true, WriteLog also shows each message in a modal MessageBox after writing it to
        /// the file.
        /// </summary>
        public static bool IsWLogAndMsg = false;

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        public static extern int WinExec(string exeName, int operType);


        //从INI文件中读出
        public static string IniReadValue(string Section, string Key, string filepath)
        {
            // The buffer holds 2048 characters, so longer values come back cut short. Because the
            // default is empty, a missing section, key or file gives "".
            System.Text.StringBuilder temp = new System.Text.StringBuilder(2048);
            GetPrivateProfileString(Section, Key, "", temp, 2048, filepath);
            return temp.ToString();
        }
        //写入到INI文件
        public static void IniWriteValue(string Section, string Key, string Value, string filepath)
        {
            // The API's return value is not checked, so a failed write is not reported to the
            // caller.
            WritePrivateProfileString(Section, Key, Value, filepath);
        }

        /// <summary>
        /// 开关量转显示字符
        /// </summary>
        /// <param name="szVal"></param>
        /// <returns></returns>
        public static string KzkToShow(string szVal)
        {
            try
            {
                if (szVal != "")
                {
                    string szstr = "";

                    // Convert.ToByte reads a decimal number from 0 to 255. Text outside that
                    // range, or text that is not a number, throws and lands in the catch, which
                    // returns "".
                    Byte bval = Convert.ToByte(szVal);
                    if (bval == 0)
                    {
                        // Zero gives an empty string rather than eight × marks.
                        return "";
                    }

                    // Bit 0 is tested first, so the lowest bit is the leftmost mark. For example,
                    // "5" is 00000101 and gives "√×√×××××".
                    for (int i = 0; i < 8; i++)
                    {
                        if ((bval & (1 << i)) == (1 << i))
                        {
                            szstr = szstr + "√";
                        }
                        else
                        {
                            szstr = szstr + "×";
                        }
                    }

                    return szstr;
                }
                else
                {
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// 将网络中的物理字符串转为byte数组
        /// </summary>
        /// <param name="szMac">传入的字符串</param>
        /// <returns></returns>
        public static byte[] MacToHex(string szMac)
        {
            // Six zero bytes are returned for empty input and for any length other than 12 or 17.
            byte i;
            byte[] buffer = new byte[6];
            for (i = 0; i < 6; i++)
            {
                buffer[i] = 0x00;
            }

            if (szMac != "")
            {
                byte[] asc = System.Text.Encoding.Default.GetBytes(szMac);
                if (szMac.Length == 12)
                {
                    // Each character is turned into its nibble value: '0'–'9' become 0–9, 'A'–'F'
                    // minus 55 become 10–15, and 'a'–'f' minus 87 become 10–15. Any other
                    // character becomes 0 rather than causing an error.
                    for (i = 0; i < 12; i++)
                    {
                        if (((asc[i] > 0x2f)) && (asc[i] < 0x3a))
                        {
                            asc[i] = (byte)(asc[i] - 0x30);
                        }
                        else if ((asc[i] > 0x40) && (asc[i] < 0x47))
                        {
                            asc[i] = (byte)(asc[i] - 55);
                        }
                        else if ((asc[i] > 0x60) && (asc[i] < 0x67))
                        {
                            asc[i] = (byte)(asc[i] - 87);
                        }
                        else { asc[i] = 0x00; }
                    }
                    // Each pair gives one byte as high nibble shifted left by 4, ORed with the low
                    // nibble. For example, "1A" gives (1<<4)|10 = 0x1A, so "001A2B3C4D5E" gives 00
                    // 1A 2B 3C 4D 5E.
                    buffer[0] = (byte)((asc[0] << 4) | asc[1]);
                    buffer[1] = (byte)((asc[2] << 4) | asc[3]);
                    buffer[2] = (byte)((asc[4] << 4) | asc[5]);
                    buffer[3] = (byte)((asc[6] << 4) | asc[7]);
                    buffer[4] = (byte)((asc[8] << 4) | asc[9]);
                    buffer[5] = (byte)((asc[10] << 4) | asc[11]);
                }
                else if (szMac.Length == 17)//输入字符串为17位，用:分开的
                {
                    for (i = 0; i < 17; i++)
                    {
                        if (((asc[i] > 0x2f)) && (asc[i] < 0x3a))
                        {
                            asc[i] = (byte)(asc[i] - 0x30);
                        }
                        else if ((asc[i] > 0x40) && (asc[i] < 0x47))
                        {
                            asc[i] = (byte)(asc[i] - 55);
                        }
                        else if ((asc[i] > 0x60) && (asc[i] < 0x67))
                        {
                            asc[i] = (byte)(asc[i] - 87);
                        }
                        else { asc[i] = 0x00; }
                    }
                    buffer[0] = (byte)((asc[0] << 4) | asc[1]);
                    // In the 17-character form the pairs start at indexes 0, 3, 6, 9, 12 and 15.
                    // The separators at 2, 5, 8, 11 and 14 are converted but never read, so any
                    // separator character works.
                    buffer[1] = (byte)((asc[3] << 4) | asc[4]);
                    buffer[2] = (byte)((asc[6] << 4) | asc[7]);
                    buffer[3] = (byte)((asc[9] << 4) | asc[10]);
                    buffer[4] = (byte)((asc[12] << 4) | asc[13]);
                    buffer[5] = (byte)((asc[15] << 4) | asc[16]);
                }
                else {
                    return buffer;
                }

            }

            return buffer;
        }

        /// <summary>
        /// 校验文本框的值是否为空或为数字
        /// </summary>
        /// <param name="str">校验文本框</param>
        /// <param name="IsFloat">是否可以为浮点数</param>
        /// <param name="IsCheckNull">是否可以为空</param>
        /// <returns></returns>
        public static bool TextIsNum(string str, bool IsFloat, bool IsCheckNull)
        {
            string num;
            // IsCheckNull decides what null or empty input means: when it is true, such input
            // fails; when it is false, it passes before any other check.
            if (IsCheckNull)
            {
                if (str == null)
                {
                    return false;
                }
                if (str == "")
                {
                    return false;
                }
            }
            else
            {
                if (str == null)
                {
                    return true;
                }
                if (str == "")
                {
                    return true;
                }
            }

            // In integer mode only the digits 0–9 are allowed, so "-5" fails. There is no length
            // or range limit, so a digit string of any size passes.
            num = "0123456789";
            if (IsFloat)
            {
                // Beside the character check below, the text must read as one number, so a lone
                // sign or dot and repeated signs or dots fail.
                num = "-0123456789.";
            }

            for (int i = 0; i < str.Length; i++)
            {
                if (num.IndexOf(str[i]) == -1)
                {
                    return false;
                }
            }
            double d;
            // Integer mode returns true after the character scan. Float mode also parses with the
            // invariant culture, so '.' is the decimal point. For example, "-1.5" passes, while
            // "1.2.3" and "-" fail.
            return !IsFloat || double.TryParse(str, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out d);
        }

        public static void WriteByte(byte[] buf)
        {
            string str = "";
            for (int i = 0; i < buf.Length; i++)
            {
                // {0:X} adds no zero padding: byte 10 becomes "A " and 255 becomes "FF ", each
                // followed by a space.
                str = str + string.Format("{0:X} ", buf[i]);
            }

            WriteTxt(str);
        }

        /// <summary>
        /// 将日志写到log文件中
        /// </summary>
        /// <param name="msg">提示信息</param>
        /// <param name="tip">类型（警告，提示，错误）</param>
        public static void WriteLog(string msg, string tip)
        {
            if (IsWLogAndMsg)
            {
                try
                {

                    // The path is rebuilt from DateTime.Now on each use, giving log\yyyyMMdd.log
                    // under the startup folder. The log folder is not created here.
                    if (System.IO.File.Exists(Application.StartupPath + @"\log\" + System.DateTime.Now.ToString("yyyyMMdd") + ".log"))
                    {
                        FileInfo fi = new FileInfo(Application.StartupPath + @"\log\" + System.DateTime.Now.ToString("yyyyMMdd") + ".log");
                        // Once the file is over 1,000,000 bytes, later messages for that day are
                        // dropped without notice.
                        if (fi.Length <= 1000000)//小于1M
                        {
                            using (System.IO.StreamWriter w = System.IO.File.AppendText(Application.StartupPath + @"\log\" + System.DateTime.Now.ToString("yyyyMMdd") + ".log"))
                            {
                                w.WriteLine(string.Format("{0}--{1}--{2}", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), msg, tip));
                            }
                        }
                    }
                    else
                    {
                        // If the log folder does not exist, CreateText throws; the catch then only
                        // writes the exception to the console.
                        using (System.IO.StreamWriter w = System.IO.File.CreateText(Application.StartupPath + @"\log\" + System.DateTime.Now.ToString("yyyyMMdd") + ".log"))
                        {
                            w.WriteLine(string.Format("{0}--{1}--{2}", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), msg, tip));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.Write(ex.ToString());
                }
                // The box is shown even if the file write failed, and it blocks the calling thread
                // until it is closed.
                MessageBox.Show(msg, tip);
            }
            else
            {//不启用调试信息
                try
                {

                    if (System.IO.File.Exists(Application.StartupPath + @"\log\" + System.DateTime.Now.ToString("yyyyMMdd") + ".log"))
                    {
                        FileInfo fi = new FileInfo(Application.StartupPath + @"\log\" + System.DateTime.Now.ToString("yyyyMMdd") + ".log");
                        if (fi.Length <= 1000000)//小于1M
                        {
                            using (System.IO.StreamWriter w = System.IO.File.AppendText(Application.StartupPath + @"\log\" + System.DateTime.Now.ToString("yyyyMMdd") + ".log"))
                            {
                                w.WriteLine(string.Format("{0}--{1}--{2}", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), msg, tip));
                            }
                        }
                    }
                    else
                    {
                        using (System.IO.StreamWriter w = System.IO.File.CreateText(Application.StartupPath + @"\log\" + System.DateTime.Now.ToString("yyyyMMdd") + ".log"))
                        {
                            w.WriteLine(string.Format("{0}--{1}--{2}", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), msg, tip));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.Write(ex.ToString());
                }
            }
        }

        public static void WriteStrAndByte(string msg, byte[] buf)
        {
            // The message is joined directly to the hex text with no separator.
            string str = msg;
            for (int i = 0; i < buf.Length; i++)
            {
                str = str + string.Format("{0:X} ", buf[i]);
            }

            WriteTxt(str);
        }
        /// <summary>
        /// Unlike WriteLog, WriteTxt catches nothing, so a missing log folder or a file error goes
        /// up to the caller. It uses the same 1,000,000-byte cutoff, but the file name starts with
        /// "comm".
        /// </summary>
        public static void WriteTxt(string str)
        {
            if (System.IO.File.Exists(Application.StartupPath + @"\log\comm" + System.DateTime.Now.ToString("yyyyMMdd") + ".log"))
            {
                FileInfo fi = new FileInfo(Application.StartupPath + @"\log\comm" + System.DateTime.Now.ToString("yyyyMMdd") + ".log");
                if (fi.Length <= 1000000)//小于1M
                {
                    using (System.IO.StreamWriter w = System.IO.File.AppendText(Application.StartupPath + @"\log\comm" + System.DateTime.Now.ToString("yyyyMMdd") + ".log"))
                    {
                        // Each line takes the form "yyyy-MM-dd HH:mm:ss--text".
                        w.WriteLine(string.Format("{0}--{1}", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), str));
                    }
                }
            }
            else
            {
                using (System.IO.StreamWriter w = System.IO.File.CreateText(Application.StartupPath + @"\log\comm" + System.DateTime.Now.ToString("yyyyMMdd") + ".log"))
                {
                    w.WriteLine(string.Format("{0}--{1}", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), str));
                }
            }
        }


        #region  数据有效性检验

        /// <summary>
        /// 数字型数据有效性检验
        /// </summary>
        /// <param name="Data">要检验数据</param>
        /// <param name="Type">数据类型　0 为整型 1 为小数</param>
        /// <returns>真假</returns>
        public static bool NumValidata(string Data, int Type)
        {
            bool vTrue = false;
            // The class [-|+] allows a leading '-', '|' or '+'. Then come one or more digits and
            // an optional fraction, which must have digits after the dot. A null Data makes
            // IsMatch throw.
            Regex reg = new Regex(@"^[-|+]?\d+(\.\d+)?$");  //表达式  是否是负号 必须有1个以上的数字 小数点是可有可无的 

            if (reg.IsMatch(Data))
            {
                vTrue = true;
            }
            string Temp;
            Temp = "-+0123456789.";
            // Type 0 allows only '+' and the digits, so "-3" and "1.5" fail. Any other Type value
            // uses the full set, so "-3.5" passes.
            if (Type == 0)
            {
                Temp = "+0123456789";
            }

            // The result is true only when both the regex and the character scan accept the text.
            // For example, "|5" matches the regex, but '|' is not in Temp, so it fails.
            for (int i = 0; i < Data.Length; i++)
            {
                if (Temp.IndexOf(Data[i]) == -1)
                {
                    vTrue = false;
                }
            }
            return vTrue;
        }

        #endregion
    }
}
