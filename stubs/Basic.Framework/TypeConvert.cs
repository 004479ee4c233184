// 代替厂商框架 Basic.Framework 的类型转换类（stub）：只含本程序调用的成员。
using System;

namespace Basic.Framework.Utils.Generic
{
    /// <summary>
    /// 类型转换
    /// </summary>
    public static class TypeConvert
    {
        /// <summary>
        /// 时间转为8字节（DateTime.ToBinary，小端）
        /// </summary>
        public static byte[] DateTimeToBytes(DateTime time)
        {
            return BitConverter.GetBytes(time.ToBinary());
        }
    }
}
