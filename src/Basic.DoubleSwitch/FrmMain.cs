using System;
using System.Windows.Forms;

namespace Basic.DoubleSwitch
{
    /// <summary>
    /// 双机热备主窗口
    /// </summary>
    public partial class FrmMain : Form
    {
        /// <summary>
        /// 信息列表保留的最多行数
        /// </summary>
        private const int MaxInfoCount = 500;

        public FrmMain()
        {
            InitializeComponent();
        }

        private void FrmMain_Load(object sender, EventArgs e)
        {
            BackUpMainClass.Start();
        }

        private void FrmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // 只有启用双机热备时才创建了各管理器
            if (ConfigClass.isbackup == "1")
            {
                BackUpMainClass.Stop();
            }
            // 各监测线程为前台线程，结束进程
            Environment.Exit(0);
        }

        /// <summary>
        /// 在信息列表中显示一条信息
        /// </summary>
        public void ShowInfo(string msg)
        {
            if (!listInfo.IsHandleCreated)
            {
                return;
            }
            listInfo.BeginInvoke((Action)(() =>
            {
                listInfo.Items.Insert(0, msg);
                if (listInfo.Items.Count > MaxInfoCount)
                {
                    listInfo.Items.RemoveAt(MaxInfoCount);
                }
            }));
        }
    }
}
