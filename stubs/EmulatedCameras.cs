// Stand-in for the cameras themselves: the emulated devices listed in cameras.txt beside the
// program (or in the file that the environment variable CAMERAS names), which the Basler.Pylon
// and MvCamCtrl.NET stand-ins both see.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// The shared list of emulated cameras; tests unplug and plug them by serial number.
    /// </summary>
    public static class EmulatedCameras
    {
        public static readonly IReadOnlyList<EmulatedCamera> All = Load();

        static List<EmulatedCamera> Load()
        {
            string path = Environment.GetEnvironmentVariable("CAMERAS") ?? Path.Combine(AppContext.BaseDirectory, "cameras.txt");
            return File.ReadLines(path)
                .Select(line => line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(columns => columns.Length > 0)
                .Select(columns => new EmulatedCamera(columns))
                .ToList();
        }

        public static EmulatedCamera Find(string serial) => All.FirstOrDefault(camera => camera.Serial == serial);

        public static void Unplug(string serial) => Find(serial).Unplug();

        public static void Plug(string serial) => Find(serial).Plug();
    }

    /// <summary>
    /// One emulated camera: its features, a sensor whose pixel at column x, row y is
    /// (x + 2y) mod 256, and frames made once per software trigger while grabbing.
    /// </summary>
    public sealed class EmulatedCamera
    {
        sealed class Feature
        {
            public double Value, Min, Max;
            public bool IsFloat;
        }

        /// <summary>
        /// Enumeration features with their entries and the entries' numeric values.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, uint>> EnumEntries = new Dictionary<string, Dictionary<string, uint>>
        {
            ["PixelFormat"] = new Dictionary<string, uint> { ["Mono8"] = 0x01080001 },
            ["AcquisitionMode"] = new Dictionary<string, uint> { ["SingleFrame"] = 0, ["MultiFrame"] = 1, ["Continuous"] = 2 },
            ["TriggerMode"] = new Dictionary<string, uint> { ["Off"] = 0, ["On"] = 1 },
            ["TriggerSource"] = new Dictionary<string, uint> { ["Line0"] = 0, ["Software"] = 7 },
        };

        public string Vendor { get; }
        public string Transport { get; }
        public string Serial { get; }
        public string Model { get; }
        public string Version { get; }
        public int SensorWidth { get; }
        public int SensorHeight { get; }
        /// <summary>The IP address of a GigE camera, the port of a CameraLink one, else null.</summary>
        public string Address { get; }
        public string Subnet { get; }
        public string Gateway { get; }
        public bool Plugged { get; private set; } = true;
        public bool Grabbing { get; private set; }

        readonly object sync = new object();
        readonly List<Action> connections = new List<Action>();
        readonly Queue<Frame> frames = new Queue<Frame>();
        Dictionary<string, Feature> features;
        Dictionary<string, string> enums;

        internal EmulatedCamera(string[] columns)
        {
            string Column(int i) => columns.Length > i && columns[i] != "-" ? columns[i] : null;
            Vendor = columns[0];
            Transport = columns[1];
            Serial = columns[2];
            Model = columns[3];
            Version = columns[4];
            SensorWidth = int.Parse(columns[5]);
            SensorHeight = int.Parse(columns[6]);
            Address = Column(7);
            Subnet = Column(8);
            Gateway = Column(9);
            Reset();
        }

        /// <summary>
        /// Sets every feature to its power-on value: full frame, trigger mode off.
        /// </summary>
        void Reset()
        {
            features = new Dictionary<string, Feature>();
            enums = EnumEntries.ToDictionary(entry => entry.Key, entry => entry.Value.Keys.First());
            enums["AcquisitionMode"] = "Continuous";
            AddInteger("Width", 16, SensorWidth, SensorWidth);
            AddInteger("Height", 16, SensorHeight, SensorHeight);
            AddInteger("OffsetX", 0, 0, 0);
            AddInteger("OffsetY", 0, 0, 0);
            bool gigE = Transport == "GigE";
            if (Vendor == "Basler" && gigE)
            {
                AddFloat("ExposureTimeAbs", 20, 1000000, 10000);
                AddInteger("GainRaw", 36, 1023, 36);
                AddInteger("BlackLevelRaw", 0, 255, 32);
                AddInteger("HeartbeatTimeout", 500, 60000, 5000);
            }
            else if (Vendor == "Basler")
            {
                AddFloat("ExposureTime", 20, 1000000, 10000);
                AddFloat("Gain", 0, 24, 0);
                AddFloat("BlackLevel", 0, 255, 0);
            }
            else
            {
                AddInteger("PayloadSize", 0, 0, 0);
                AddFloat("ExposureTime", 20, 1000000, 10000);
                AddFloat("Gain", 0, 20, 0);
                AddInteger("BlackLevel", 0, 4095, 100);
                if (gigE)
                {
                    AddInteger("GevSCPSPacketSize", 576, 9000, 576);
                    AddInteger("GevHeartbeatTimeout", 500, 600000, 5000);
                }
            }
        }

        void AddInteger(string name, double min, double max, double value) => features[name] = new Feature { Min = min, Max = max, Value = value };

        void AddFloat(string name, double min, double max, double value) => features[name] = new Feature { Min = min, Max = max, Value = value, IsFloat = true };

        public bool Has(string name)
        {
            lock (sync) return features.ContainsKey(name);
        }

        /// <summary>
        /// Whether the camera has the feature as a float (isFloat) or as an integer.
        /// </summary>
        public bool Has(string name, bool isFloat)
        {
            lock (sync) return features.TryGetValue(name, out var feature) && feature.IsFloat == isFloat;
        }

        public bool HasEnum(string name) => EnumEntries.ContainsKey(name);

        public double Get(string name)
        {
            lock (sync) return name == "PayloadSize" ? features["Width"].Value * features["Height"].Value : features[name].Value;
        }

        /// <summary>
        /// The current limits; those of the ROI follow the other ROI values, and PayloadSize only
        /// takes its own value.
        /// </summary>
        public (double Min, double Max) Range(string name)
        {
            lock (sync)
            {
                switch (name)
                {
                    case "Width": return (features[name].Min, SensorWidth - features["OffsetX"].Value);
                    case "Height": return (features[name].Min, SensorHeight - features["OffsetY"].Value);
                    case "OffsetX": return (0, SensorWidth - features["Width"].Value);
                    case "OffsetY": return (0, SensorHeight - features["Height"].Value);
                    case "PayloadSize": return (Get(name), Get(name));
                    default: return (features[name].Min, features[name].Max);
                }
            }
        }

        /// <summary>
        /// Refuses a feature the camera lacks and a value outside the feature's current range.
        /// </summary>
        public bool Set(string name, double value)
        {
            lock (sync)
            {
                if (!Has(name)) return false;
                var (min, max) = Range(name);
                if (value < min || value > max || (!features[name].IsFloat && value != Math.Floor(value))) return false;
                features[name].Value = value;
                return true;
            }
        }

        public bool SetEnum(string name, string entry)
        {
            lock (sync)
            {
                if (!HasEnum(name) || entry == null || !EnumEntries[name].ContainsKey(entry)) return false;
                enums[name] = entry;
                return true;
            }
        }

        public bool SetEnum(string name, uint value) => HasEnum(name) && SetEnum(name, EnumEntries[name].FirstOrDefault(entry => entry.Value == value).Key);

        /// <summary>
        /// Opens a connection, as the one program in control of the camera; lost is called when
        /// the camera is unplugged. Fails while unplugged or open elsewhere.
        /// </summary>
        internal void Connect(Action lost)
        {
            lock (sync)
            {
                if (!Plugged) throw new InvalidOperationException($"Camera {Serial} is not plugged in.");
                if (connections.Count > 0) throw new InvalidOperationException($"Camera {Serial} is open elsewhere.");
                connections.Add(lost);
            }
        }

        internal void Disconnect(Action lost)
        {
            lock (sync)
            {
                if (connections.Remove(lost)) StopGrabbing();
            }
        }

        public void Unplug()
        {
            List<Action> dropped;
            lock (sync)
            {
                Plugged = false;
                StopGrabbing();
                dropped = connections.ToList();
                connections.Clear();
            }
            foreach (var lost in dropped) lost();
        }

        /// <summary>
        /// Plugging in powers the camera up again with its power-on values.
        /// </summary>
        public void Plug()
        {
            lock (sync)
            {
                Reset();
                Plugged = true;
            }
        }

        internal void StartGrabbing()
        {
            lock (sync)
            {
                frames.Clear();
                Grabbing = true;
                Monitor.PulseAll(sync);
            }
        }

        internal void StopGrabbing()
        {
            lock (sync)
            {
                Grabbing = false;
                frames.Clear();
            }
        }

        /// <summary>
        /// Waits up to timeoutMs for grabbing to run, so that a trigger makes a frame.
        /// </summary>
        internal bool WaitUntilGrabbing(int timeoutMs)
        {
            lock (sync) return WaitFor(() => Grabbing, timeoutMs);
        }

        /// <summary>
        /// The software trigger: makes one frame of the current ROI while grabbing with trigger mode
        /// on and source software.
        /// </summary>
        internal void Trigger()
        {
            lock (sync)
            {
                if (!Grabbing || enums["TriggerMode"] != "On" || enums["TriggerSource"] != "Software") return;
                int width = (int)features["Width"].Value, height = (int)features["Height"].Value;
                int offsetX = (int)features["OffsetX"].Value, offsetY = (int)features["OffsetY"].Value;
                var pixels = GC.AllocateArray<byte>(width * height, pinned: true);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        pixels[y * width + x] = (byte)((offsetX + x + 2 * (offsetY + y)) % 256);
                frames.Enqueue(new Frame(pixels, width, height));
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Takes the next frame, waiting up to timeoutMs for one; null when none came.
        /// </summary>
        internal Frame Retrieve(int timeoutMs)
        {
            lock (sync) return WaitFor(() => frames.Count > 0, timeoutMs) ? frames.Dequeue() : null;
        }

        bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                Monitor.Wait(sync, left);
            }
            return true;
        }
    }

    /// <summary>
    /// One Mono8 frame, rows packed at Width bytes, in pinned memory.
    /// </summary>
    internal sealed class Frame
    {
        public Frame(byte[] pixels, int width, int height)
        {
            Pixels = pixels;
            Width = width;
            Height = height;
        }

        public byte[] Pixels { get; }
        public int Width { get; }
        public int Height { get; }
    }
}
