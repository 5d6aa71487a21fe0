/*
 * Patches a game's shared assets file in place with translated locale strings, replacement story
 * texts and raw font byte patches, then optionally writes byte patches into the companion resS
 * file. Install first restores the assets file from its .bak copy when one exists, or creates that
 * copy. It then checks the file's size and version, reads the whole file into memory, and rewrites
 * each known object inside its fixed offset and size slot before writing the buffer back. Locale
 * objects are read by ParseLocaleValues and rebuilt by BuildLocaleBinary, and story objects are
 * rebuilt by BuildTextAssetBinary. Status text and percentages are reported through the OnLog and
 * OnProgress events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AskaFriend.Services
{
    public class AskaPatcher
    {
        /// <summary>
        /// Joined under gamePath and DataFolder by both Install and GetAssetsPath to locate the
        /// file to patch.
        /// </summary>
        private const string AssetsFile = "sharedassets0.assets";
        /// <summary>
        /// Companion resource file; it is backed up and patched only when the patch data carries
        /// font patches and the file exists.
        /// </summary>
        private const string RessFile = "sharedassets0.assets.resS";
        private const string DataFolder = "Aska_Data";

        // Known object offsets
        private static readonly Dictionary<int, (long Offset, int MaxSize, string Type)> Objects = new()
        {
            { 103431, (439588888, 692516, "locale") },
            { 103432, (440281408, 692516, "locale") },
            { 6877,   (269086232, 2016, "textasset") },     // VillagerFemaleStory
            { 6879,   (269088488, 1868, "textasset") },     // VillagerMaleStory
        };

        /// <summary>
        /// ValidateFile rejects any other length. Every patch is copied into the in-memory array
        /// and every slot is padded to its fixed size, so a saved file keeps the length that was
        /// read.
        /// </summary>
        private const long ExpectedFileSize = 458354664;
        /// <summary>
        /// Byte position of the four-byte big-endian version number that ValidateFile reads.
        /// </summary>
        private const int VersionOffset = 8;
        private const int ExpectedVersion = 22;
        /// <summary>
        /// Bytes at the start of a locale object that are copied verbatim; the entry count follows
        /// them.
        /// </summary>
        private const int LocaleHeaderSize = 52;

        /// <summary>
        /// Install Czech translation by patching sharedassets0.assets directly.
        /// </summary>
        public bool Install(string gamePath, JObject patchData)
        {
            string assetsPath = Path.Combine(gamePath, DataFolder, AssetsFile);
            string ressPath = Path.Combine(gamePath, DataFolder, RessFile);

            // Backup assets
            string backupPath = assetsPath + ".bak";
            // Once a backup exists, each later run patches a fresh copy of the backup rather than
            // the previous run's output.
            if (File.Exists(backupPath))
            {
                Log("Obnovuji ze zálohy...");
                File.Copy(backupPath, assetsPath, true);
            }
            else
            {
                Log("Vytvářím zálohu...");
                File.Copy(assetsPath, backupPath);
            }

            // Backup resS if fonts need patching
            var fontPatches = patchData["font_patches"] as JObject;
            // A missing array gives a null Count, and null > 0 is false, so only a non-empty
            // assets_patches or ress_patches array enables font patching.
            bool hasFontPatches = fontPatches != null && (
                (fontPatches["assets_patches"] as JArray)?.Count > 0 ||
                (fontPatches["ress_patches"] as JArray)?.Count > 0);

            if (hasFontPatches && File.Exists(ressPath))
            {
                string ressBackup = ressPath + ".bak";
                if (File.Exists(ressBackup))
                    File.Copy(ressBackup, ressPath, true);
                else
                    File.Copy(ressPath, ressBackup);
            }

            Progress(10);

            // Validate
            var (valid, validationMsg) = ValidateFile(assetsPath);
            // Validation runs after the backup restore, so it checks the file that will actually
            // be patched.
            if (!valid)
            {
                Log($"CHYBA: {validationMsg}");
                return false;
            }
            Log("Validace OK");
            Progress(15);

            // Read whole file
            Log("Načítám assets soubor...");
            // The whole file, about 458 MB at the expected size, is held in memory; all later
            // patches edit this array until it is saved.
            byte[] raw = File.ReadAllBytes(assetsPath);
            Progress(25);

            // Build translation dictionary
            var translations = new Dictionary<string, string>();
            var translationsToken = patchData["translations"];
            // Translations may be an object of key to text or an array of {key, value} entries.
            // Array entries missing either field are skipped, and a later duplicate key overwrites
            // an earlier one.
            if (translationsToken is JObject translationsObj)
            {
                foreach (var prop in translationsObj.Properties())
                    translations[prop.Name] = prop.Value.ToString();
            }
            else if (translationsToken is JArray translationsArr)
            {
                foreach (var entry in translationsArr)
                {
                    string key = entry["key"]?.ToString();
                    string val = entry["value"]?.ToString();
                    if (key != null && val != null)
                        translations[key] = val;
                }
            }

            // Patch each locale
            int[] localeObjects = { 103431, 103432 };
            for (int i = 0; i < localeObjects.Length; i++)
            {
                int objId = localeObjects[i];
                var objInfo = Objects[objId];
                long offset = objInfo.Offset;
                int maxSize = objInfo.MaxSize;

                Log($"Patchuji locale #{i + 1}...");

                // Extract object data
                byte[] objData = new byte[maxSize];
                // Only the object's fixed slot is sliced out, so the parser works at positions
                // relative to the object's start.
                Array.Copy(raw, offset, objData, 0, maxSize);

                // Parse locale values: [keys] and [values]
                var (keys, origValues) = ParseLocaleValues(objData);

                // Build new locale binary
                byte[] newData = BuildLocaleBinary(objData, keys, origValues, translations);

                // Shorter output is zero-filled up to the slot size, so no tail of the old, longer
                // data survives; for example, 690000 new bytes in a 692516 slot leave 2516 zeros.
                // Oversized output aborts before anything is saved.
                if (newData.Length < maxSize)
                {
                    var padded = new byte[maxSize];
                    Array.Copy(newData, padded, newData.Length);
                    newData = padded;
                }
                else if (newData.Length > maxSize)
                {
                    Log("CHYBA: Překlad se nevejde do alokovaného prostoru!");
                    return false;
                }

                Array.Copy(newData, 0, raw, offset, newData.Length);
                // Counts keys that have an entry in the translations, even when that text equals
                // the original.
                int translated = keys.Count(k => translations.ContainsKey(k));
                Log($"  Přeloženo: {translated}/{keys.Length}");
                // Reports 35 for the first locale and 45 for the second.
                Progress(35 + i * 10);
            }

            // Patch TextAssets (stories)
            var storiesObj = patchData["stories"] as JObject
                          ?? patchData["story_text_assets"] as JObject;
            // Story text may come under "stories" or "story_text_assets", and the first is
            // preferred. Only these two objects are ever patched.
            var storyTargets = new Dictionary<int, string> { { 6877, "VillagerFemaleStory" }, { 6879, "VillagerMaleStory" } };

            if (storiesObj != null)
            {
                foreach (var (objId, storyName) in storyTargets)
                {
                    var storyToken = storiesObj[storyName];
                    // A story absent from the patch data keeps its original bytes.
                    if (storyToken == null)
                        continue;

                    var objInfo = Objects[objId];
                    long offset = objInfo.Offset;
                    int maxSize = objInfo.MaxSize;

                    byte[] objData = new byte[maxSize];
                    Array.Copy(raw, offset, objData, 0, maxSize);

                    string newText;
                    // In object form the lines are ordered by numeric property name and joined
                    // with CRLF, so {"2":"b","1":"a"} gives "a\r\nb". A non-numeric name makes
                    // int.Parse throw.
                    if (storyToken is JObject storyObj)
                    {
                        newText = string.Join("\r\n", storyObj.Properties()
                            .OrderBy(p => int.Parse(p.Name))
                            .Select(p => p.Value.ToString()));
                    }
                    else
                    {
                        newText = storyToken.ToString();
                    }

                    byte[] newData = BuildTextAssetBinary(objData, newText);
                    // A text that fits is zero-padded to the slot; a text that does not fit aborts
                    // before the file is saved.
                    if (newData.Length <= maxSize)
                    {
                        byte[] padded = new byte[maxSize];
                        Array.Copy(newData, padded, newData.Length);
                        newData = padded;
                    }
                    else
                    {
                        Log("CHYBA: Překlad se nevejde do alokovaného prostoru!");
                        return false;
                    }

                    Array.Copy(newData, 0, raw, offset, newData.Length);
                    Log($"  {storyName} přeloženo");
                }
            }

            Progress(60);

            // Apply font patches to assets file
            if (hasFontPatches)
            {
                Log("Patchuji české fonty...");
                var assetsPatches = fontPatches["assets_patches"] as JArray;
                if (assetsPatches != null)
                {
                    foreach (JToken patch in assetsPatches)
                    {
                        // Each patch gives an absolute offset in the assets file and hex-encoded
                        // bytes. Invalid hex, or data running past the end of the array, throws.
                        long offset = patch["offset"].Value<long>();
                        byte[] fontData = Convert.FromHexString(patch["data"].ToString());
                        Array.Copy(fontData, 0, raw, offset, fontData.Length);
                    }
                    Log($"  {assetsPatches.Count} patchů aplikováno");
                }
            }

            Progress(75);

            // Save patched file
            Log("Ukládám...");
            // This single write replaces the file; the earlier aborts leave the restored backup
            // copy on disk untouched.
            File.WriteAllBytes(assetsPath, raw);

            long size = new FileInfo(assetsPath).Length;
            // "(!)" flags a size that differs from the expected one.
            Log($"  Velikost: {size:N0} bytes {(size == ExpectedFileSize ? "OK" : "(!)")}");
            Progress(85);

            // Patch ress file (font atlas textures)
            if (hasFontPatches && File.Exists(ressPath))
            {
                var ressPatches = fontPatches["ress_patches"] as JArray;
                if (ressPatches != null && ressPatches.Count > 0)
                {
                    Log("Patchuji fontové atlasy...");
                    // resS patches are written directly into the file on disk after the assets
                    // file has been saved. Seeking beyond the end and writing extends the file.
                    using (var fs = new FileStream(ressPath, FileMode.Open, FileAccess.ReadWrite))
                    {
                        foreach (JToken patch in ressPatches)
                        {
                            long offset = patch["offset"].Value<long>();
                            byte[] data = Convert.FromHexString(patch["data"].ToString());
                            fs.Seek(offset, SeekOrigin.Begin);
                            fs.Write(data, 0, data.Length);
                        }
                        Log($"  {ressPatches.Count} atlasů nahrazeno");
                    }
                }
            }

            Progress(100);
            return true;
        }

        public string GetAssetsPath(string gamePath)
        {
            return Path.Combine(gamePath, DataFolder, AssetsFile);
        }

        public bool AssetsExist(string gamePath)
        {
            return File.Exists(GetAssetsPath(gamePath));
        }

        private (bool, string) ValidateFile(string filePath)
        {
            // The cheap size check runs before the file is opened.
            long size = new FileInfo(filePath).Length;
            if (size != ExpectedFileSize)
                return (false, $"Neočekávaná velikost: {size:N0} (očekáváno {ExpectedFileSize:N0})");

            using var fs = File.OpenRead(filePath);
            fs.Seek(VersionOffset, SeekOrigin.Begin);
            byte[] verBytes = new byte[4];
            fs.Read(verBytes, 0, 4);
            // Bytes are combined in big-endian order, so 00 00 00 16 gives 22.
            int version = (verBytes[0] << 24) | (verBytes[1] << 16) | (verBytes[2] << 8) | verBytes[3];
            if (version != ExpectedVersion)
                return (false, $"Neočekávaná verze: {version}");

            return (true, "OK");
        }

        /// <summary>
        /// Parse locale binary: returns (keys[], values[]) as strings.
        /// Locale format: [header][count][keyLen][key][padding][valLen][val][padding]...
        /// </summary>
        private (string[] Keys, string[] Values) ParseLocaleValues(byte[] raw)
        {
            // Layout after the header: an int32 count, then for each entry a length-prefixed UTF-8
            // key and value, each padded to a 4-byte boundary. BitConverter reads in the machine's
            // byte order.
            int pos = LocaleHeaderSize;
            int kCount = BitConverter.ToInt32(raw, pos);
            pos += 4;

            var keys = new string[kCount];
            var values = new string[kCount];

            for (int k = 0; k < kCount; k++)
            {
                int klen = BitConverter.ToInt32(raw, pos); pos += 4;
                keys[k] = Encoding.UTF8.GetString(raw, pos, klen); pos += klen;
                // Padding is measured from the object's start. For example, a 5-byte key whose
                // length sits at 56 ends at 65, and reading resumes at 68.
                if (pos % 4 != 0) pos += 4 - (pos % 4);

                int vlen = BitConverter.ToInt32(raw, pos); pos += 4;
                values[k] = Encoding.UTF8.GetString(raw, pos, vlen); pos += vlen;
                if (pos % 4 != 0) pos += 4 - (pos % 4);
            }

            return (keys, values);
        }

        /// <summary>
        /// Emits the same layout ParseLocaleValues reads, keeping the original key order. Padding
        /// is counted from the stream's start, which is also the object's start.
        /// </summary>
        private byte[] BuildLocaleBinary(byte[] rawHeader, string[] keys, string[] origValues,
            Dictionary<string, string> translations)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms, Encoding.UTF8);

            // Copy original header (52 bytes)
            bw.Write(rawHeader, 0, LocaleHeaderSize);

            // Write locale count
            bw.Write(keys.Length);

            for (int i = 0; i < keys.Length; i++)
            {
                // A translation replaces the value; keys without one keep their original text.
                string val = translations.TryGetValue(keys[i], out var t) ? t : origValues[i];

                // Key (length-prefixed)
                byte[] keyBytes = Encoding.UTF8.GetBytes(keys[i]);
                // BinaryWriter writes the int32 in little-endian order, and Write(byte[]) adds no
                // length prefix of its own.
                bw.Write(keyBytes.Length);
                bw.Write(keyBytes);
                while (ms.Position % 4 != 0) bw.Write((byte)0);

                // Value (length-prefixed)
                byte[] valBytes = Encoding.UTF8.GetBytes(val);
                bw.Write(valBytes.Length);
                bw.Write(valBytes);
                while (ms.Position % 4 != 0) bw.Write((byte)0);
            }

            return ms.ToArray();
        }

        /// <summary>
        /// Patch TextAsset object: preserve name, replace text content.
        /// TextAsset binary layout:
        ///   [name_len: int32] [name: utf8] [padding to 4-byte] [text_len: int32] [text: utf8] [padding]
        /// </summary>
        private byte[] BuildTextAssetBinary(byte[] origRaw, string newText)
        {
            // Only the existing name is kept from the original object; everything after it is
            // replaced by the new text.
            int pos = 0;
            int nameLen = BitConverter.ToInt32(origRaw, pos);
            pos += 4;
            byte[] name = new byte[nameLen];
            Array.Copy(origRaw, pos, name, 0, nameLen);
            pos += nameLen;
            if (pos % 4 != 0) pos += 4 - (pos % 4);

            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms, Encoding.UTF8);

            bw.Write(nameLen);
            bw.Write(name);
            while (ms.Position % 4 != 0) bw.Write((byte)0);

            // The length prefix counts UTF-8 bytes, not characters, so each accented Czech letter
            // takes two bytes of the slot.
            byte[] textBytes = Encoding.UTF8.GetBytes(newText);
            bw.Write(textBytes.Length);
            bw.Write(textBytes);
            while (ms.Position % 4 != 0) bw.Write((byte)0);

            return ms.ToArray();
        }

        /// <summary>
        /// Events are invoked only when a handler is attached, and handlers run synchronously on
        /// the patching thread.
        /// </summary>
        private void Log(string msg) { OnLog?.Invoke(msg); }
        private void Progress(int val) { OnProgress?.Invoke(val); }
        public event Action<string>? OnLog;
        public event Action<int>? OnProgress;
    }
}
