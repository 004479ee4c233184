namespace Basic.DoubleSwitch
{
    /// <summary>
    /// 双机监测状态，数值写入 [Backupdb] BackUpWorkState
    /// </summary>
    public enum MonitoringState
    {
        /// <summary>
        /// 网络恢复
        /// </summary>
        NetworkRecovery = 1,
        /// <summary>
        /// 应用程序退出
        /// </summary>
        ProgramExits = 2,
        /// <summary>
        /// 对端应用程序运行中，本机等待
        /// </summary>
        RemoteRunning = 3,
        /// <summary>
        /// 与对端网络中断，本机IP正常
        /// </summary>
        NetworkInterruptionIpOn = 4,
        /// <summary>
        /// 与对端网络中断，本机IP不可用
        /// </summary>
        NetworkInterruptionIpOff = 5,
        /// <summary>
        /// 与对端连接中断，对端设备存活
        /// </summary>
        ConnectInterruption = 6,
        /// <summary>
        /// 两边应用程序都未运行
        /// </summary>
        AllExits = 7,
        /// <summary>
        /// 两边应用程序都在运行
        /// </summary>
        AllRunning = 8,
        /// <summary>
        /// 对端应用程序退出，本机运行中
        /// </summary>
        RemoteExits = 9
    }
}
