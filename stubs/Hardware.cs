// Stand-in for the maker's hardware libraries (Hardware, Interfaces.Device, modem): the device's
// kinds are registry values under HKLM\Hardware\Device, the power micro only logs its reset.
using System;
using Interfaces.Device;
using Logging;
using Microsoft.Win32;

namespace Interfaces.Device
{
    public enum CpuBoardKind
    {
        Unknown,
        PXA270,
        Am335x
    }

    public enum PowerControlKind
    {
        Unknown,
        PIC24F
    }

    public enum ModemKind
    {
        Fallback,
        Internal
    }

    public class DeviceInfo
    {
        public CpuBoardKind CpuBoard { get; set; }
        public PowerControlKind PowerControl { get; set; }
        public ModemKind Modem { get; set; }

        /// <summary>
        /// The suffix of hardware dependent settings, e.g. "PXA270".
        /// </summary>
        public string GetHwKind()
        {
            return CpuBoard.ToString();
        }
    }
}

namespace Hardware
{
    public static class Sniffer
    {
        private const string DeviceKey = @"Hardware\Device";

        /// <summary>
        /// Reads CpuBoard, PowerControl and Modem as enum names; a missing one is the first kind.
        /// </summary>
        public static DeviceInfo GetFromRegistry()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(DeviceKey))
            {
                return new DeviceInfo
                {
                    CpuBoard = Read<CpuBoardKind>(key, "CpuBoard"),
                    PowerControl = Read<PowerControlKind>(key, "PowerControl"),
                    Modem = Read<ModemKind>(key, "Modem")
                };
            }
        }

        private static T Read<T>(RegistryKey key, string name)
        {
            var value = key == null ? null : key.GetValue(name) as string;
            return value == null ? default(T) : (T)Enum.Parse(typeof(T), value, true);
        }
    }

    public static class DeviceHelper
    {
        public static DeviceInfo Info { get; private set; }

        public static void SetInfo(DeviceInfo info)
        {
            Info = info;
        }
    }

    public static class DefaultPorts
    {
        public static TM1.Configuration.Application ConfigProvider { get; set; }

        public static string DiskDeviceName()
        {
            return ConfigProvider.Setting("DiskDeviceName", "DSK1:");
        }

        public static string ModemDeviceName()
        {
            return ConfigProvider.Setting("ModemDeviceName", "COM9:");
        }

        public static string ModemMain()
        {
            return ConfigProvider.Setting("ModemMainPort", "COM9:");
        }
    }

    public static class I2C
    {
        internal static CpuBoardKind? Board;

        public static void Init(CpuBoardKind board)
        {
            Board = board;
        }
    }

    /// <summary>
    /// The power micro's reset is logged; this machine goes on.
    /// </summary>
    public static class PowerMicro
    {
        private static readonly Logger Log = LogManager.GetLogger("PowerMicro");

        public static void ResetDevice()
        {
            if (I2C.Board == null)
                throw new InvalidOperationException("I2C not initialised");
            Log.Warn("Power micro: device reset (I2C on " + I2C.Board + ")");
        }
    }
}

namespace modem
{
    public class ModemException : Exception
    {
        public ModemException(string message) : base(message) { }
    }

    public class ShutdownRequestedException : Exception
    {
        public ShutdownRequestedException() : base("Shut down requested") { }
    }
}
