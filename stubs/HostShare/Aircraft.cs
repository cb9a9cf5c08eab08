// Stand-in for the aircraft's flight controller, a device that can't be had here: its object dictionary, its
// current and saved values (zero until set), whether it is on line, and a queue of magnetometer samples.
using System;
using System.Collections.Generic;
using System.Linq;
using Component.UObject;

namespace Component.UAV
{
    public class Aircraft
    {
        public static readonly List<UObjMeta> ObjectDictionary = new List<UObjMeta>
        {
            new UObjMeta("Battery", 2, ("Volt", typeof(ushort))),
            new UObjMeta("BatSetting", 2, ("VoltADC", typeof(byte))),
            new UObjMeta("ADCSetting", 4, ("Scale", typeof(ushort))),
            new UObjMeta("Actuator", 1, ("TestCH", typeof(sbyte)), ("CalibEn", typeof(byte))),
            new UObjMeta("PilotCmd", 1, ("Thr", typeof(sbyte))),
            new UObjMeta("AccelCalib", 2, Floats("BiasX", "BiasY", "BiasZ", "ScaleX", "ScaleY", "ScaleZ")),
            new UObjMeta("MagCalib", 2, Floats("OftX", "OftY", "OftZ", "DiagX", "DiagY", "DiagZ", "OffdiagX", "OffdiagY", "OffdiagZ")),
            new UObjMeta("Mag", 2, Floats("X", "Y", "Z")),
        };

        public UObjAdmin Current { get; } = new UObjAdmin(ObjectDictionary);
        public UObjAdmin Saved { get; } = new UObjAdmin(ObjectDictionary);
        public bool Online { get; set; } = true;
        public Queue<float[]> MagSamples { get; } = new Queue<float[]>();

        /// <summary>
        /// The object "Type[i]"; a read of Mag[i] first takes the next queued sample, if any, into X, Y, Z.
        /// </summary>
        public UObjBase Read(string name)
        {
            var uobj = Current[name];
            if (uobj?.Meta.TypeName == "Mag" && MagSamples.TryDequeue(out var sample))
            {
                uobj["X"] = sample[0];
                uobj["Y"] = sample[1];
                uobj["Z"] = sample[2];
            }
            return uobj;
        }

        private static (string, Type)[] Floats(params string[] names) => names.Select(n => (n, typeof(float))).ToArray();
    }
}
