// Stand-in for LibreHardwareMonitor (not served): the members the state monitor calls, read for
// real from Linux hwmon under HWMON_ROOT (default /sys/class/hwmon). Each hwmonN folder is one
// piece of hardware; its `name` file gives the type, temp*_input (m°C), fan*_input (RPM) and
// freq*_input (Hz) its sensors, and the device folder's gpu_busy_percent and mem_info_vram_used
// the GPU load and memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, Cpu, Memory, GpuNvidia, GpuAmd, Storage }

    public enum SensorType { Temperature, Fan, Clock, Load, SmallData, Frequency }

    public interface ISensor
    {
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public class Computer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }

        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        /// <summary>
        /// Open here only reads hwmon folders, so a root that is not there gives no hardware, and
        /// the Memory, Controller and Storage flags add nothing; a chip that is neither Cpu nor
        /// Motherboard is kept by IsGpuEnabled, while the library adds its own hardware for each
        /// enabled group.
        /// </summary>
        public void Open()
        {
            string root = Environment.GetEnvironmentVariable("HWMON_ROOT");
            if (string.IsNullOrEmpty(root)) root = "/sys/class/hwmon";
            if (!Directory.Exists(root)) return;
            foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, NaturalOrder))
            {
                var chip = new HwmonChip(dir);
                bool enabled = chip.HardwareType == HardwareType.Cpu ? IsCpuEnabled
                    : chip.HardwareType == HardwareType.Motherboard ? IsMotherboardEnabled : IsGpuEnabled;
                if (enabled) Hardware.Add(chip);
            }
        }

        // hwmon2 before hwmon10, temp2_input before temp10_input.
        internal static readonly IComparer<string> NaturalOrder = Comparer<string>.Create((a, b) =>
            string.CompareOrdinal(Regex.Replace(a, @"\d+", m => m.Value.PadLeft(10, '0')), Regex.Replace(b, @"\d+", m => m.Value.PadLeft(10, '0'))));
    }

    class HwmonSensor : ISensor
    {
        public HwmonSensor(SensorType type, string file, double divisor) { SensorType = type; File = file; Divisor = divisor; }
        public SensorType SensorType { get; }
        public string File { get; }
        public double Divisor { get; }
        public float? Value { get; set; }
    }

    class HwmonChip : IHardware
    {
        public HwmonChip(string dir)
        {
            string name = ReadText(Path.Combine(dir, "name"))?.Trim() ?? "";
            HardwareType = name == "coretemp" || name == "k10temp" || name == "zenpower" ? HardwareType.Cpu
                : name == "amdgpu" ? HardwareType.GpuAmd
                : name == "nouveau" || name == "nvidia" ? HardwareType.GpuNvidia
                : HardwareType.Motherboard;

            var sensors = new List<HwmonSensor>();
            foreach (var file in Directory.GetFiles(dir).OrderBy(f => f, Computer.NaturalOrder))
            {
                string f = Path.GetFileName(file);
                if (Regex.IsMatch(f, @"^temp\d+_input$")) sensors.Add(new HwmonSensor(SensorType.Temperature, file, 1000));
                else if (Regex.IsMatch(f, @"^fan\d+_input$")) sensors.Add(new HwmonSensor(SensorType.Fan, file, 1));
                else if (Regex.IsMatch(f, @"^freq\d+_input$")) sensors.Add(new HwmonSensor(SensorType.Clock, file, 1e6));
            }
            string device = Path.Combine(dir, "device");
            sensors.Add(new HwmonSensor(SensorType.Load, Path.Combine(device, "gpu_busy_percent"), 1));
            sensors.Add(new HwmonSensor(SensorType.SmallData, Path.Combine(device, "mem_info_vram_used"), 1024 * 1024));
            all = sensors.ToArray();
            Update();
        }

        readonly HwmonSensor[] all;
        public HardwareType HardwareType { get; }
        public ISensor[] Sensors { get; private set; } = new ISensor[0];

        public void Update()
        {
            foreach (var s in all)
            {
                string text = ReadText(s.File);
                s.Value = double.TryParse(text?.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var raw)
                    ? (float)(raw / s.Divisor) : (float?)null;
            }
            // A device file that is not there is no sensor.
            Sensors = all.Where(s => s.Value != null || (s.SensorType != SensorType.Load && s.SensorType != SensorType.SmallData)).ToArray();
        }

        static string ReadText(string path)
        {
            try { return File.ReadAllText(path); } catch { return null; }
        }
    }
}
