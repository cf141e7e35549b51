// Stand-in for the PublicDomain.ZoneInfo library, which no registry here serves: it reads the compiled tz files (TZif)
// that Debian's tzdata installs, and converts with the UTC offset in force at the instant, from each file's transitions.
namespace PublicDomain.ZoneInfo
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    public static class Database
    {
        private static readonly SortedDictionary<string, Zone> _Zones = new SortedDictionary<string, Zone>(StringComparer.Ordinal);

        /// <summary>
        /// Loads every TZif file under the folder; a zone's name is its path below it, such as America/New_York.
        /// </summary>
        public static void LoadFiles(string folder)
        {
            folder = folder.TrimEnd('/') + "/";
            foreach (string path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                byte[] data = File.ReadAllBytes(path);
                if (data.Length >= Zone.HeaderLength && Encoding.ASCII.GetString(data, 0, 4) == "TZif")
                {
                    lock (_Zones)
                    {
                        _Zones[path.Substring(folder.Length)] = new Zone(data);
                    }
                }
            }
        }

        public static string[] GetZoneNames()
        {
            lock (_Zones)
            {
                return _Zones.Keys.ToArray();
            }
        }

        /// <exception cref="KeyNotFoundException">No zone of that name was loaded.</exception>
        public static Zone GetZone(string name)
        {
            lock (_Zones)
            {
                return _Zones[name];
            }
        }
    }

    public sealed class Zone
    {
        internal const int HeaderLength = 44;
        private static readonly DateTime _Epoch = new DateTime(1970, 1, 1);
        private readonly int[] _Transitions;
        private readonly int[] _Offsets;
        private readonly int _FirstOffset;

        /// <summary>
        /// Reads the version 1 block of a TZif file: its transition times and the UTC offset that each brings in.
        /// </summary>
        internal Zone(byte[] data)
        {
            int count = ReadInt32(data, 32);
            int types = HeaderLength + count * 5;
            _Transitions = new int[count];
            _Offsets = new int[count];
            for (int i = 0; i < count; i++)
            {
                _Transitions[i] = ReadInt32(data, HeaderLength + i * 4);
                _Offsets[i] = ReadInt32(data, types + 6 * data[HeaderLength + count * 4 + i]);
            }
            _FirstOffset = ReadInt32(data, types);
        }

        public DateTime ConvertToUtc(DateTime localTime)
        {
            DateTime guess = localTime.AddSeconds(-OffsetAt(localTime));
            return DateTime.SpecifyKind(localTime.AddSeconds(-OffsetAt(guess)), DateTimeKind.Utc);
        }

        public DateTime ConvertToLocal(DateTime utcTime)
        {
            return DateTime.SpecifyKind(utcTime.AddSeconds(OffsetAt(utcTime)), DateTimeKind.Unspecified);
        }

        private int OffsetAt(DateTime utcTime)
        {
            double seconds = (utcTime - _Epoch).TotalSeconds;
            int last = -1;
            while (last + 1 < _Transitions.Length && _Transitions[last + 1] <= seconds)
            {
                last++;
            }
            return last < 0 ? _FirstOffset : _Offsets[last];
        }

        private static int ReadInt32(byte[] data, int index)
        {
            return data[index] << 24 | data[index + 1] << 16 | data[index + 2] << 8 | data[index + 3];
        }
    }
}
