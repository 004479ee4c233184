/*
 * Windows networking helpers. They reassign an adapter's address list through WMI, check
 * connectivity through WinINet and send an ICMP ping. The nested IpHlpApi class adds and removes
 * extra IPv4 addresses on whichever adapter lists a given address. The IpHlpApi methods share one
 * pattern. GetAdaptersInfo fills an unmanaged buffer, which is grown once if the API reports it
 * too small. The code then walks the linked list of adapters and, inside each, the linked list of
 * address strings, comparing addresses as text. Errors are logged through Program.InfoErr or, in
 * DeleteIP, dropped; none reach the caller. INI read and write wrappers and WinExec are declared
 * alongside.
 */
using System;
using System.Text;
using System.Management;
using System.Runtime.InteropServices;

namespace Basic.DoubleSwitch
{
    public class IPUtil
    {
        //网络接口调用类型
        const int INTERNET_CONNECTION_MODEM = 1;//按调制解调器上网
        /// <summary>
        /// These bit flags are tested against the dwFlag value that InternetGetConnectedState fills
        /// in IsNetLinkOK.
        /// </summary>
        const int INTERNET_CONNECTION_LAN = 2;//按局域网上网
        //声明 WinExec 在kernel32.dll中的位置   (执行应用程序)
        [DllImport("kernel32.dll")]
        public static extern int WinExec(String exeName, int operType);

        //声明了函数WritePrivateProfileString(写INI文件)
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        //声明了函数GetPrivateProfileString(读INI文件)
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);

        //测试网络状态 1：按调制解调器上网  2：按局域网上网
        [DllImport("winInet.dll")]
        private static extern bool InternetGetConnectedState(ref int dwFlag, int dwReserved);

        private void IniWriteValue(string Section, string Key, string Value, string filepath)
        {
            WritePrivateProfileString(Section, Key, Value, filepath);
        }
        //读Ini文件
        private string IniReadValue(string Section, string Key, string filepath)
        {
            // The buffer holds 255 characters, so a longer value comes back cut short. A missing
            // key, section or file yields the empty default.
            System.Text.StringBuilder temp = new System.Text.StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, filepath);
            return temp.ToString();
        }

        /// <summary>
        /// 设置指定IP的IP地址
        /// </summary>
        /// <param name="IP">当前IP地址</param>
        /// <param name="IPList">IP地址列表</param>
        /// <param name="MaskList">子网掩码</param>
        public static void setIP(string IP, string[] IPList, string[] MaskList)
        {
            // Enumerates every adapter configuration through WMI and acts on each one whose first
            // listed address equals IP. An adapter that has IP only later in its list is not
            // matched. EnableStatic replaces that adapter's whole address list with IPList, paired
            // by position with MaskList, so any address left out of IPList is dropped.
            ManagementClass wmi = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection MOC = wmi.GetInstances();

            foreach (ManagementObject mo in MOC)
            {
                string[] IPadress = null;
                IPadress = (string[])mo["IPAddress"];//取得IP地址
                // Adapters with no address report null here and are skipped before the first
                // element is indexed.
                if (IPadress != null)
                {
                    if (IPadress[0] == IP) //如果是当前指定IP
                    {
                        try
                        {
                            ManagementBaseObject inPar = mo.GetMethodParameters("EnableStatic");
                            inPar["IPAddress"] = IPList; //设置IP
                            inPar["SubnetMask"] = MaskList;//设置子网掩码
                            ManagementBaseObject outPar = mo.InvokeMethod("EnableStatic", inPar, null);
                            UInt32 ret = (UInt32)outPar["returnValue"];
                            // A returnValue of 0 means the method succeeded. Any other code is
                            // logged together with IP, and nothing is thrown.
                            if (ret != 0)
                            {
                                Program.InfoErr("重新设置指定IP的IP地址列表失败，当前IP" + IP + ",返回值" + ret);
                            }
                        }
                        catch (Exception ex)
                        {
                            Program.InfoErr("重新设置指定IP的IP地址列表失败，当前IP" + IP + "," + ex.Message+"\r\n"+ex.StackTrace);
                        }
                    }
                }
            }
        }

        //网络是否连接
        public static bool IsNetLinkOK()
        {
            // i receives the connection flags. A false result from the API means no connection.
            // Otherwise the result is true only if the modem or LAN bit is set. For example, flags
            // 2 has the LAN bit and gives true; any other combination gives false.
            int i = 0;
            if (!InternetGetConnectedState(ref i, 0))
            {
                return false;
            }
            else
            {
                if ((i & INTERNET_CONNECTION_MODEM) != 0)//按调制解调器上网
                {
                    return true;
                }
                else if ((i & INTERNET_CONNECTION_LAN) != 0)//按局域网上网
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public static bool PingIP(string strIP, int timeOut = 800) 
        {
            try {                
                // Sends one echo request and waits up to timeOut milliseconds, 800 by default.
                // Only a Success reply gives true. A timeout or other status gives false, and so
                // does any exception, such as a host name that cannot be resolved.
                System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
                System.Net.NetworkInformation.PingReply pingstatus = ping.Send(strIP, timeOut);
                ping.Dispose();
                if (pingstatus.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    return true;
                }
                else
                { 
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        public class IpHlpApi
        {

            #region SDK 用于添加修改IP的API

            /// <summary>
            /// AddIPAddress hands back an NTE context that DeleteIPAddress accepts. Each listed
            /// address carries the same kind of value in its Context field, which is how ClearIP
            /// and DeleteIP remove an address.
            /// </summary>
            [DllImport("iphlpapi.dll", SetLastError = true)]
            static extern int AddIPAddress(Int32 Address, Int32 IpMask, int IfIndex, out IntPtr NTEContext,
            out IntPtr NTEInstance);
            [DllImport("iphlpapi.dll", SetLastError = true)]
            static extern int DeleteIPAddress(IntPtr NTEContext);
            [DllImport("iphlpapi.dll", CharSet = CharSet.Ansi)]
            static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref long pBufOutLen);
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
            private struct IP_ADDRESS_STRING
            {
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
                public string Address;
            }
            /// <summary>
            /// One node of the native address list. Next points to the following node and is zero
            /// at the end. The first node is embedded in IP_ADAPTER_INFO; the rest are read through
            /// Next with PtrToStructure.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct IP_ADDR_STRING
            {
                public IntPtr Next;
                public IP_ADDRESS_STRING IpAddress;
                public IP_ADDRESS_STRING IpMask;
                public Int32 Context;
            }
            /// <summary>
            /// The sequential layout must match the native structure field for field, because
            /// PtrToStructure reads it straight from the GetAdaptersInfo buffer; a wrong size or
            /// order shifts every later field. The fixed name and description lengths are the
            /// constants below plus 4: 256+4=260 and 128+4=132. HaveWins marshals as a 4-byte BOOL.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
            private struct IP_ADAPTER_INFO
            {
                public IntPtr Next;
                public Int32 ComboIndex;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
                public string AdapterName;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
                public string AdapterDescription;
                public UInt32 AddressLength;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
                public byte[] Address;
                public Int32 Index;
                public UInt32 Type;
                public UInt32 DhcpEnabled;
                public IntPtr CurrentIpAddress;
                public IP_ADDR_STRING IpAddressList;
                public IP_ADDR_STRING GatewayList;
                public IP_ADDR_STRING DhcpServer;
                public bool HaveWins;
                public IP_ADDR_STRING PrimaryWinsServer;
                public IP_ADDR_STRING SecondaryWinsServer;
                public Int32 LeaseObtained;
                public Int32 LeaseExpires;
            }
            const int MAX_ADAPTER_DESCRIPTION_LENGTH = 128;
            const int MAX_ADAPTER_NAME_LENGTH = 256;
            const int MAX_ADAPTER_ADDRESS_LENGTH = 8;

            const int MIB_IF_TYPE_ETHERNET = 6;
            const int MIB_IF_TYPE_FDDI = 15;
            const int MIB_IF_TYPE_LOOPBACK = 24;
            const int MIB_IF_TYPE_OTHER = 1;
            const int MIB_IF_TYPE_PPP = 23;
            const int MIB_IF_TYPE_SLIP = 28;
            const int MIB_IF_TYPE_TOKENRING = 9;

            /// <summary>
            /// GetAdaptersInfo returns this when the buffer is too small and writes the size it
            /// needs into the length argument.
            /// </summary>
            const int ERROR_BUFFER_OVERFLOW = 111;

            //添加一个IP
            #region AddIP(string SrcIp, string NewIp, string IpMask)
            public static void AddIP(string SrcIp, string NewIp, string IpMask)
            {
                // Finds the adapter that lists SrcIp and adds NewIp with mask IpMask to it as an
                // extra address, leaving SrcIp in place. Any exception, including an unparsable
                // NewIp or IpMask, is logged under the AddIP prefix and swallowed.
                try
                {
                    Int64 Len = Marshal.SizeOf(typeof(IP_ADAPTER_INFO));
                    IntPtr pAdapterInfo = Marshal.AllocHGlobal(new IntPtr(Len));
                    Len = Marshal.SizeOf(typeof(IP_ADDR_STRING));
                    IntPtr pAddrStr = IntPtr.Zero;
                    // On ERROR_BUFFER_OVERFLOW the switch reallocates to the size now in Len,
                    // calls again and leaves the switch, so the if block below walks the list. A
                    // success on the first call is walked inside the switch instead; both walks do
                    // the same work.
                    int eerr = GetAdaptersInfo(pAdapterInfo, ref Len);
                    switch (eerr)
                    {
                        case ERROR_BUFFER_OVERFLOW:
                            {
                                pAdapterInfo = Marshal.ReAllocHGlobal(pAdapterInfo, new IntPtr(Len));
                                eerr = GetAdaptersInfo(pAdapterInfo, ref Len);
                                break;
                            }
                        case 0:
                            {
                                IntPtr Tmp1 = pAdapterInfo;
                                do
                                {

                                    IP_ADAPTER_INFO AdapterInfo = (IP_ADAPTER_INFO)Marshal.PtrToStructure(Tmp1, typeof(IP_ADAPTER_INFO));
                                    Int32 Index = AdapterInfo.Index;
                                    IP_ADDR_STRING Tmp2 = AdapterInfo.IpAddressList;

                                    // Runs at least once on the embedded first node. pAddrStr
                                    // carries the next node's pointer, and the walk ends when that
                                    // pointer is zero.
                                    do
                                    {
                                        if (Tmp2.IpAddress.Address == SrcIp)
                                        {
                                            // Parse throws on a malformed NewIp or IpMask. The
                                            // outer catch logs it, and nothing is added.
                                            System.Net.IPAddress myIp = System.Net.IPAddress.Parse(NewIp);
                                            System.Net.IPAddress myIpMask = System.Net.IPAddress.Parse(IpMask);
                                            IntPtr n1, n2;
                                            AddIPAddress((int)myIp.Address, (int)myIpMask.Address, Index, out n1, out n2);
                                            // This break leaves only the address walk. The outer
                                            // loop still goes on through the remaining adapters.
                                            break;
                                        }
                                        pAddrStr = Tmp2.Next;
                                        if (pAddrStr != IntPtr.Zero)
                                        {
                                            Tmp2 = (IP_ADDR_STRING)Marshal.PtrToStructure(pAddrStr, typeof(IP_ADDR_STRING));
                                        }
                                    } while (pAddrStr != IntPtr.Zero);

                                    Tmp1 = AdapterInfo.Next;

                                } while (Tmp1 != IntPtr.Zero);
                                // pAdapterInfo is what gets freed, not the first allocation,
                                // because ReAllocHGlobal may have moved the block.
                                Marshal.FreeHGlobal(pAdapterInfo);
                                return;
                            }
                    }
                    // Reached only after the overflow case queried again. If that second call also
                    // fails, neither walk runs and the buffer is freed below.
                    if (eerr == 0)
                    {
                        IntPtr Tmp1 = pAdapterInfo;
                        do
                        {

                            IP_ADAPTER_INFO AdapterInfo = (IP_ADAPTER_INFO)Marshal.PtrToStructure(Tmp1, typeof(IP_ADAPTER_INFO));
                            Int32 Index = AdapterInfo.Index;
                            IP_ADDR_STRING Tmp2 = AdapterInfo.IpAddressList;
                            do
                            {
                                if (Tmp2.IpAddress.Address == SrcIp)
                                {
                                    System.Net.IPAddress myIp = System.Net.IPAddress.Parse(NewIp);
                                    System.Net.IPAddress myIpMask = System.Net.IPAddress.Parse(IpMask);
                                    IntPtr n1, n2;
                                    AddIPAddress((int)myIp.Address, (int)myIpMask.Address, Index, out n1, out n2);
                                    break;
                                }
                                pAddrStr = Tmp2.Next;
                                if (pAddrStr != IntPtr.Zero)
                                {
                                    Tmp2 = (IP_ADDR_STRING)Marshal.PtrToStructure(pAddrStr, typeof(IP_ADDR_STRING));
                                }
                            } while (pAddrStr != IntPtr.Zero);
                            Tmp1 = AdapterInfo.Next;
                        } while (Tmp1 != IntPtr.Zero);
                        Marshal.FreeHGlobal(pAdapterInfo);
                        return;
                    }
                    Marshal.FreeHGlobal(pAdapterInfo);
                }
                catch (Exception ex)
                {
                    Program.InfoErr("AddIP" + ex.Message);
                }
            } 
            #endregion


            //清除指定IP所在网卡上的其他IP
            #region ClearIP(string ip)
            /// <summary>
            /// 清除指定IP所在网卡上的其他IP,指定IP保留.
            /// </summary>
            /// <param name="ip">要保留的IP.</param>
            public static void ClearIP(string ip)
            {
                // Makes two passes over one buffer. The first records the Index of the adapter
                // that lists ip. The second deletes every other address on that adapter through
                // its Context, keeping ip. Index stays -1 when ip is not found. The first pass
                // does not stop at a match, so if ip appears on more than one adapter, the later
                // adapter's Index wins.
                try
                {
                    Int64 Len = Marshal.SizeOf(typeof(IP_ADAPTER_INFO));
                    IntPtr pAdapterInfo = Marshal.AllocHGlobal(new IntPtr(Len));
                    Len = Marshal.SizeOf(typeof(IP_ADDR_STRING));
                    IntPtr pAddrStr = IntPtr.Zero;
                    int eerr = GetAdaptersInfo(pAdapterInfo, ref Len);
                    IP_ADDR_STRING AddrStr;
                    int Index = -1;
                    if (eerr == ERROR_BUFFER_OVERFLOW)
                    {
                        pAdapterInfo = Marshal.ReAllocHGlobal(pAdapterInfo, new IntPtr(Len));
                        eerr = GetAdaptersInfo(pAdapterInfo, ref Len);
                    }
                    if (eerr == 0)
                    {
                        IntPtr Tmp1 = pAdapterInfo;
                        IP_ADAPTER_INFO AdapterInfo;
                        do
                        {
                            AdapterInfo = (IP_ADAPTER_INFO)Marshal.PtrToStructure(Tmp1, typeof(IP_ADAPTER_INFO));
                            AddrStr = AdapterInfo.IpAddressList;
                            do
                            {

                                if (AddrStr.IpAddress.Address == ip)
                                {
                                    Index = AdapterInfo.Index;
                                    // This break ends only this adapter's address walk; later
                                    // adapters are still scanned.
                                    break;
                                }
                                pAddrStr = AddrStr.Next;
                                if (pAddrStr != IntPtr.Zero)
                                    AddrStr = (IP_ADDR_STRING)Marshal.PtrToStructure(pAddrStr, typeof(IP_ADDR_STRING));
                            } while (pAddrStr != IntPtr.Zero);
                            Tmp1 = AdapterInfo.Next;
                        } while (Tmp1 != IntPtr.Zero);
                        Tmp1 = pAdapterInfo;
                        do
                        {
                            AdapterInfo = (IP_ADAPTER_INFO)Marshal.PtrToStructure(Tmp1, typeof(IP_ADAPTER_INFO));
                            if (Index == AdapterInfo.Index)
                            {
                                AddrStr = AdapterInfo.IpAddressList;
                                do
                                {
                                    if (AddrStr.IpAddress.Address != ip)
                                    {
                                        // Context is the NTE context the API reported for this
                                        // address entry.
                                        DeleteIPAddress(new IntPtr(AddrStr.Context));
                                    }
                                    pAddrStr = AddrStr.Next;
                                    if (pAddrStr != IntPtr.Zero) AddrStr = (IP_ADDR_STRING)Marshal.PtrToStructure(pAddrStr, typeof(IP_ADDR_STRING));
                                } while (pAddrStr != IntPtr.Zero);
                            }
                            Tmp1 = AdapterInfo.Next;
                        } while (Tmp1 != IntPtr.Zero);
                        Marshal.FreeHGlobal(pAdapterInfo);
                    }
                    else
                    {
                        Marshal.FreeHGlobal(pAdapterInfo);
                    }
                }
                catch (Exception ex)
                {
                    Program.InfoErr("DeleteIP" + ex.Message);
                }
            } 
            #endregion


            //删除一个IP
            #region DeleteIP(string ip)
            /// <summary>
            /// 删除一个IP
            /// </summary>
            /// <param name="ip">要删除的IP.</param>
            public static void DeleteIP(string ip)
            {
                // Removes ip from each adapter that lists it by passing that entry's Context to
                // DeleteIPAddress. The first switch only grows the buffer and queries again; the
                // second walks the list once a call has succeeded. Every exception is caught and
                // dropped without logging.
                try
                {
                    Int64 Len = Marshal.SizeOf(typeof(IP_ADAPTER_INFO));
                    IntPtr pAdapterInfo = Marshal.AllocHGlobal(new IntPtr(Len));
                    Len = Marshal.SizeOf(typeof(IP_ADDR_STRING));
                    IntPtr pAddrStr = IntPtr.Zero;
                    int eerr = GetAdaptersInfo(pAdapterInfo, ref Len);
                    switch (eerr)
                    {
                        case ERROR_BUFFER_OVERFLOW:
                            {
                                pAdapterInfo = Marshal.ReAllocHGlobal(pAdapterInfo, new IntPtr(Len));
                                eerr = GetAdaptersInfo(pAdapterInfo, ref Len);
                                break;
                            }
                    }
                    switch (eerr)
                    {
                        case 0:
                            {
                                IntPtr Tmp1 = pAdapterInfo;
                                do
                                {


                                    IP_ADAPTER_INFO AdapterInfo = (IP_ADAPTER_INFO)Marshal.PtrToStructure(Tmp1, typeof(IP_ADAPTER_INFO));
                                    IP_ADDR_STRING AddrStr = AdapterInfo.IpAddressList;
                                    do
                                    {
                                        if (AddrStr.IpAddress.Address == ip)
                                        {
                                            DeleteIPAddress(new IntPtr(AddrStr.Context));
                                            // Ends this adapter's walk after its first match. The
                                            // outer loop moves on, so a match on another adapter
                                            // is deleted as well.
                                            break;
                                        }
                                        pAddrStr = AddrStr.Next;
                                        if (pAddrStr != IntPtr.Zero)
                                        {
                                            AddrStr = (IP_ADDR_STRING)Marshal.PtrToStructure(pAddrStr, typeof(IP_ADDR_STRING));
                                        }
                                    } while (pAddrStr != IntPtr.Zero);

                                    Tmp1 = AdapterInfo.Next;

                                } while (Tmp1 != IntPtr.Zero);

                                Marshal.FreeHGlobal(pAdapterInfo);
                                return;
                            }
                    }
                    Marshal.FreeHGlobal(pAdapterInfo);
                }
                catch (Exception) { }
            } 
            #endregion
            #endregion
        }
    }
    
}
