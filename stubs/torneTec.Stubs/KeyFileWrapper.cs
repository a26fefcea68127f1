// Stand-in for torneTec.Common._torneTecManagedWrapper.KeyFileWrapper, the managed wrapper of torneTec's native
// keys.dsp parser (not part of this repository). Here a keys.dsp is plain text, one key a line:
// product, version, CD version, CD build number (comma separated). Loading a malformed file throws; the MWGet*
// calls return 0 on success.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace torneTec.Common._torneTecManagedWrapper
{
    public class KeyFileWrapper
    {
        private readonly List<string[]> keys = new List<string[]>();

        public void MWClearKeyList()
        {
            keys.Clear();
        }

        /// <summary>
        /// Adds the keys of the file to the loaded keys.
        /// </summary>
        public void MWLoadKeyFile(string file)
        {
            var loaded = new List<string[]>();
            int lineNumber = 0;
            foreach (string line in File.ReadAllLines(file))
            {
                lineNumber++;
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                string[] parts = line.Split(',').Select(p => p.Trim()).ToArray();
                int buildNumber;
                if (parts.Length != 4 || parts[0].Length == 0 || !int.TryParse(parts[3], out buildNumber))
                {
                    throw new FormatException(string.Format("Invalid key in '{0}', line {1}.", file, lineNumber));
                }
                loaded.Add(parts);
            }
            keys.AddRange(loaded);
        }

        /// <summary>
        /// Writes every loaded key.
        /// </summary>
        public void MWSaveKeyFileEx(string file)
        {
            File.WriteAllLines(file, keys.Select(k => string.Join(",", k)));
        }

        public int MWGetKeyCount()
        {
            return keys.Count;
        }

        public int MWGetKeyProduct(int index, out string product)
        {
            return Get(index, 0, out product);
        }

        public int MWGetKeyVersion(int index, out string version)
        {
            return Get(index, 1, out version);
        }

        public int MWGetKeyCDVersion(int index, out string cdVersion)
        {
            return Get(index, 2, out cdVersion);
        }

        public int MWGetKeyCDBuildNo(int index, ref int buildNumber)
        {
            string value;
            int rc = Get(index, 3, out value);
            if (rc == 0)
            {
                buildNumber = int.Parse(value);
            }
            return rc;
        }

        private int Get(int index, int part, out string value)
        {
            value = null;
            if (index < 0 || index >= keys.Count)
            {
                return 1;
            }
            value = keys[index][part];
            return 0;
        }
    }
}
