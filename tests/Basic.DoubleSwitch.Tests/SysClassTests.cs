/*
 * Calls the program's SysClass helpers directly and pins their behaviour as concrete input and
 * output pairs: INI reading and writing against a real file, the bit display, MAC parsing, numeric
 * text checks, and the dated log writers under the application startup directory.
 */
using System;
using System.IO;
using System.Windows.Forms;
using MFuncClass;
using Xunit;

namespace Basic.DoubleSwitch.Tests
{
    public class SysClassTests
    {
        [Fact]
        public void IniValuesRoundTripThroughTheKernel32StandIn()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dsini-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // 程序传入的路径以反斜杠连接文件名
            string file = dir + "\\BackConfig.ini";
            File.WriteAllText(Path.Combine(dir, "BackConfig.ini"), "; 注释\r\n[Backupdb]\r\n  IP1 = 10.0.0.1  \r\nIP3=\"1.2.3.4\"\r\n;IP2=x\r\n\r\n[Database]\r\ndb=a\r\n");

            // Section and key match regardless of case and surrounding spaces are trimmed; quotes
            // are stripped (IP3), a commented line is skipped (IP2), a key from another section is
            // not found (db), and a missing file gives "".
            Assert.Equal("10.0.0.1", SysClass.IniReadValue("backupdb", "ip1", file));
            Assert.Equal("1.2.3.4", SysClass.IniReadValue("Backupdb", "IP3", file));
            Assert.Equal("", SysClass.IniReadValue("Backupdb", "IP2", file));
            Assert.Equal("", SysClass.IniReadValue("Backupdb", "db", file));
            Assert.Equal("", SysClass.IniReadValue("Backupdb", "IP1", dir + "\\none.ini"));

            // Writing an existing key keeps the line's spacing and key spelling and replaces only
            // the value; a missing key goes after the last entry of its section, and a missing
            // section is appended at the end of the file.
            SysClass.IniWriteValue("BACKUPDB", "ip1", "主机", file);
            SysClass.IniWriteValue("Backupdb", "IP2", "10.0.0.2", file);
            SysClass.IniWriteValue("New", "k", "v", file);
            SysClass.IniWriteValue("Backupdb", "Long", new string('x', 3000), file);
            Assert.Equal("主机", SysClass.IniReadValue("Backupdb", "IP1", file));
            Assert.Equal("10.0.0.2", SysClass.IniReadValue("Backupdb", "IP2", file));
            Assert.Equal("v", SysClass.IniReadValue("new", "K", file));
            Assert.Equal("a", SysClass.IniReadValue("Database", "db", file));
            // 缓冲区含结尾的NUL，超过2047个字符的值被截断
            Assert.Equal(2047, SysClass.IniReadValue("Backupdb", "Long", file).Length);
            string text = File.ReadAllText(Path.Combine(dir, "BackConfig.ini"));
            Assert.Contains("  IP1 = 主机  \r\nIP3=\"1.2.3.4\"\r\n;IP2=x\r\nIP2=10.0.0.2\r\n", text);
            Assert.EndsWith("[New]\r\nk=v\r\n", text);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void InputAndHexHelpersFollowTheirRules()
        {
            // 5 is binary 101, so bits 0 and 2 show √ at positions 1 and 3 of eight, lowest bit
            // first; 0, 256 and "" fall outside and give "".
            Assert.Equal("√×√×××××", SysClass.KzkToShow("5"));
            Assert.Equal("", SysClass.KzkToShow("0"));
            Assert.Equal("", SysClass.KzkToShow("256"));
            Assert.Equal("", SysClass.KzkToShow(""));

            // Twelve hex digits in either case, with '-' and ':' ignored, give six bytes; a
            // non-hex digit counts as 0 ("G1" gives 0x01), and too few digits give all zeros.
            Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6 }, SysClass.MacToHex("A1B2C3D4E5F6"));
            Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6 }, SysClass.MacToHex("a1-b2:c3-d4-e5-f6"));
            Assert.Equal(new byte[] { 0x01, 0, 0, 0, 0, 0 }, SysClass.MacToHex("G1zz00000000"));
            Assert.Equal(new byte[6], SysClass.MacToHex("A1B2C3"));

            // The third argument decides empty input: true rejects null and "", false accepts "".
            // The second allows one leading '-' and one '.', but not doubled signs or points or a
            // lone '-' or '.'.
            Assert.False(SysClass.TextIsNum(null, false, true));
            Assert.False(SysClass.TextIsNum("", false, true));
            Assert.True(SysClass.TextIsNum("", false, false));
            Assert.True(SysClass.TextIsNum("123", false, true));
            Assert.False(SysClass.TextIsNum("1.5", false, true));
            Assert.True(SysClass.TextIsNum("-1.5", true, true));
            Assert.False(SysClass.TextIsNum("--1..2", true, true));
            Assert.False(SysClass.TextIsNum("-", true, true));
            Assert.False(SysClass.TextIsNum(".", true, true));

            // With 0 only digits after an optional '+' pass; with 1 a leading '-' and a decimal
            // point are allowed, but a trailing '.' or a '|' fails.
            Assert.True(SysClass.NumValidata("+12", 0));
            Assert.False(SysClass.NumValidata("-12", 0));
            Assert.False(SysClass.NumValidata("1.5", 0));
            Assert.True(SysClass.NumValidata("-1.5", 1));
            Assert.False(SysClass.NumValidata("|5", 1));
            Assert.False(SysClass.NumValidata("1.", 1));
        }

        [Fact]
        public void LogWritersAppendDatedLinesUnderStartupPathLog()
        {
            // Tests the program's own backslash path form; the test needs StartupPath to have no
            // log directory beforehand.
            string log = Application.StartupPath + "\\log";
            string day = DateTime.Now.ToString("yyyyMMdd");
            Assert.False(Directory.Exists(log), "测试需要 StartupPath 下没有 log 目录");
            // 没有 log 目录时 WriteLog 只在控制台报错，WriteTxt 把异常抛给调用方
            SysClass.WriteLog("无目录", "提示");
            Assert.Throws<DirectoryNotFoundException>(() => SysClass.WriteTxt("无目录"));
            Directory.CreateDirectory(log);
            try
            {
                SysClass.WriteLog("切换完成", "提示");
                SysClass.WriteLog("第二行", "警告");
                SysClass.WriteByte(new byte[] { 0x0A, 0xFF });
                SysClass.WriteStrAndByte("收到:", new byte[] { 0x01 });
                // Only the two WriteLog calls land in the day's log, each as "yyyy-MM-dd
                // HH:mm:ss--message--type"; the byte writers go to comm<date>.log instead.
                string[] lines = File.ReadAllLines(log + "\\" + day + ".log");
                Assert.Equal(2, lines.Length);
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d--切换完成--提示$", lines[0]);
                Assert.EndsWith("--第二行--警告", lines[1]);
                string[] comm = File.ReadAllLines(log + "\\comm" + day + ".log");
                // Bytes are written as uppercase hex without leading zeros, each followed by a
                // space: 0x0A gives "A ", 0xFF gives "FF ".
                Assert.EndsWith("--A FF ", comm[0]);
                Assert.EndsWith("--收到:1 ", comm[1]);
            }
            finally
            {
                // Removing the directory restores the precondition checked at the start of this
                // test for the next run.
                Directory.Delete(log, true);
            }
        }
    }
}
