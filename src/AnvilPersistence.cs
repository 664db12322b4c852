/*
 * Stores the placed anvils for each save slot as a JSON file in Unity's persistent data folder,
 * and reads them back. In memory the records live in AnvilSaveFile and AnvilRecord, while disk I/O
 * goes through the DataContract mirror types: AnvilJsonFor converts and serializes, and
 * ParseAnvilJson parses. Load prefers the DataContract form, falls back to JsonUtility and
 * returns an empty save when the file is missing or blank. Save writes a .tmp file, parses it back
 * and compares it with the source before replacing the real file. A save that fails that check
 * never touches the existing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Tableflip;
using UnityEngine;

namespace GarreRel.FateMinecraftAnvil
{
    // File layout: persistentDataPath/FateMinecraftAnvils_<slotUniqueId>.json
    [Serializable]
    public sealed class AnvilRecord
    {
        public string id = "";
        public string scene = "";
        public float x;
        public float y;
        public float z;
        public float rotY;
        /// <summary>
        /// In Load's DataContract path, values of 0 or below are replaced by Plugin.MaxUses().
        /// </summary>
        public int usesLeft;
    }

    [Serializable]
    public sealed class AnvilSaveFile
    {
        /// <summary>
        /// AnvilJsonFor always writes version 1, whatever this field holds.
        /// </summary>
        public int version = 1;
        /// <summary>
        /// Save writes nothing unless this is a real slot key; empty and "noslot" are refused.
        /// </summary>
        public string slotKey = "";
        public List<AnvilRecord> anvils = new List<AnvilRecord>();
    }

    // The anvil save is written with DataContractJsonSerializer as UTF-8. These mirror
    // DTOs carry that serializer's contract; AnvilSaveFile above stays as it is.
    [System.Runtime.Serialization.DataContract]
    public sealed class AnvilSaveJson
    {
        /// <summary>
        /// Order fixes the sequence of members in the written JSON. The names match the
        /// AnvilSaveFile and AnvilRecord fields.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "version", Order = 0)]
        public int version;
        [System.Runtime.Serialization.DataMember(Name = "slotKey", Order = 1)]
        public string slotKey;
        [System.Runtime.Serialization.DataMember(Name = "anvils", Order = 2)]
        public AnvilRecordJson[] anvils;
    }

    [System.Runtime.Serialization.DataContract]
    public sealed class AnvilRecordJson
    {
        [System.Runtime.Serialization.DataMember(Name = "id", Order = 0)]
        public string id;
        [System.Runtime.Serialization.DataMember(Name = "scene", Order = 1)]
        public string scene;
        [System.Runtime.Serialization.DataMember(Name = "x", Order = 2)]
        public float x;
        [System.Runtime.Serialization.DataMember(Name = "y", Order = 3)]
        public float y;
        [System.Runtime.Serialization.DataMember(Name = "z", Order = 4)]
        public float z;
        [System.Runtime.Serialization.DataMember(Name = "rotY", Order = 5)]
        public float rotY;
        [System.Runtime.Serialization.DataMember(Name = "usesLeft", Order = 6)]
        public int usesLeft;
    }

    internal static class AnvilPersistence
    {
        private const string FilePrefix = "FateMinecraftAnvils_";

        /// <summary>
        /// Uses the current save slot's uniqueId. A missing slot, a uniqueId of 0, or an exception
        /// while reading it all give "noslot".
        /// </summary>
        public static string SlotKey()
        {
            try
            {
                SaveData.SaveSlot slot = SaveData.CurrentSaveSlot;
                if (slot != null && slot.uniqueId != 0u)
                {
                    return slot.uniqueId.ToString();
                }
            }
            catch (Exception)
            {
            }
            return "noslot";
        }

        private static string FilePath(string slotKey)
        {
            // Example: slot key 12345 gives persistentDataPath/FateMinecraftAnvils_12345.json.
            return Path.Combine(Application.persistentDataPath, FilePrefix + slotKey + ".json");
        }

        public static AnvilSaveFile Load(string slotKey)
        {
            // Starts as an empty save for the requested key, so every early return hands back an
            // object, never null.
            var file = new AnvilSaveFile { slotKey = slotKey };
            try
            {
                string path = FilePath(slotKey);
                if (!File.Exists(path))
                {
                    return file;
                }
                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return file;
                }

                AnvilSaveJson stored = null;
                // Malformed JSON leaves stored null. That null, or a missing anvils array, drops
                // through to the JsonUtility fallback below.
                try { stored = ParseAnvilJson(json); } catch (Exception) { stored = null; }
                if (stored != null && stored.anvils != null)
                {
                    // A file that names a different slot gives an empty save instead of that
                    // slot's anvils. A blank stored key is accepted.
                    if (!string.IsNullOrEmpty(stored.slotKey) && stored.slotKey != slotKey)
                    {
                        return file;
                    }
                    foreach (AnvilRecordJson r in stored.anvils)
                    {
                        if (r == null)
                        {
                            continue;
                        }
                        // Null strings become empty strings here.
                        file.anvils.Add(new AnvilRecord
                        {
                            id = r.id ?? "",
                            scene = r.scene ?? "",
                            x = r.x,
                            y = r.y,
                            z = r.z,
                            rotY = r.rotY,
                            usesLeft = r.usesLeft > 0 ? r.usesLeft : Plugin.MaxUses()
                        });
                    }
                    return file;
                }

                // Fallback for files written with JsonUtility.
                AnvilSaveFile parsed = UnityEngine.JsonUtility.FromJson<AnvilSaveFile>(json);
                if (parsed != null)
                {
                    file.version = parsed.version;
                    if (parsed.anvils != null)
                    {
                        file.anvils = parsed.anvils;
                        file.anvils.RemoveAll(delegate (AnvilRecord r) { return r == null; });
                    }
                }
            }
            catch (Exception e)
            {
                // Any I/O or parse failure is only a warning, and whatever had been gathered
                // before it is returned.
                Plugin.Log?.LogWarning("ANVIL_LOAD_FAILED: " + e.Message);
            }
            return file;
        }

        public static bool Save(AnvilSaveFile file)
        {
            // With no real slot nothing is written, so games without a save slot never share a
            // "noslot" file.
            if (file == null || string.IsNullOrEmpty(file.slotKey) || file.slotKey == "noslot")
            {
                return false;
            }
            string temp = null;
            try
            {
                if (file.anvils == null)
                {
                    // A null list is saved as an empty one, which still writes a valid file with
                    // zero anvils.
                    file.anvils = new List<AnvilRecord>();
                }
                string finalPath = FilePath(file.slotKey);
                temp = finalPath + ".tmp";
                string json = AnvilJsonFor(file);
                // Written without a byte-order mark.
                File.WriteAllText(temp, json, new System.Text.UTF8Encoding(false));

                // Read-back verification: the temp file is parsed back through the reader
                // Load prefers and its records checked BEFORE the temp is allowed to
                // replace the save.
                AnvilSaveJson check;
                try
                {
                    check = ParseAnvilJson(File.ReadAllText(temp));
                }
                catch (Exception readBack)
                {
                    Plugin.Log?.LogError("ANVIL_SAVE_FAILED: the written file could not be read back: " + readBack.Message);
                    return false;
                }
                // A missing array counts as -1, so it can never equal a list count. For example, 3
                // records in memory against 2 read back fails.
                int covered = (check != null && check.anvils != null) ? check.anvils.Length : -1;
                if (covered != file.anvils.Count)
                {
                    Plugin.Log?.LogError("ANVIL_SAVE_FAILED: verification expected " + file.anvils.Count + " anvil(s) but read back " + covered + ".");
                    return false;
                }
                // Only id and scene are compared at each index; positions and usesLeft are not
                // checked.
                for (int i = 0; i < file.anvils.Count; i++)
                {
                    AnvilRecord f = file.anvils[i];
                    AnvilRecordJson b = check.anvils[i];
                    // A null id or scene in memory is written as "" but compared as null here, so
                    // such a record fails verification.
                    if (f == null || b == null || f.id != (b.id ?? "") || f.scene != (b.scene ?? ""))
                    {
                        Plugin.Log?.LogError("ANVIL_SAVE_FAILED: verification found a damaged anvil record at index " + i + ".");
                        return false;
                    }
                }

                if (File.Exists(finalPath))
                {
                    try
                    {
                        // Replaces the existing save in one call, with no backup file. If that
                        // throws, the temp file is copied over the save and then deleted.
                        File.Replace(temp, finalPath, null);
                    }
                    catch (Exception)
                    {
                        File.Copy(temp, finalPath, true);
                        File.Delete(temp);
                    }
                }
                else
                {
                    File.Move(temp, finalPath);
                }
                // Cleared once the temp file has been moved or deleted, so the finally block has
                // nothing left to remove.
                temp = null;
                Plugin.Log?.LogInfo("ANVIL_SAVE: saved " + file.anvils.Count + " anvil(s) to " + finalPath + ".");
                return true;
            }
            catch (Exception e)
            {
                // Covers failures of the temp write, the null-record exception from AnvilJsonFor
                // and the final replace or move.
                Plugin.Log?.LogWarning("ANVIL_SAVE_FAILED: " + e.Message);
                return false;
            }
            finally
            {
                // The *.tmp file never outlives a save attempt.
                if (temp != null)
                {
                    // Cleanup errors are ignored, so they cannot override the result Save is
                    // already returning.
                    try
                    {
                        if (File.Exists(temp)) File.Delete(temp);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        // Serializes the save to the DataContractJsonSerializer UTF-8 form that
        // Load prefers.
        private static string AnvilJsonFor(AnvilSaveFile file)
        {
            // Copies each in-memory record into the DataContract mirror. The array length follows
            // the list count, and a null list gives an empty array.
            AnvilSaveJson json = new AnvilSaveJson
            {
                version = 1,
                slotKey = file.slotKey ?? "",
                anvils = new AnvilRecordJson[file.anvils != null ? file.anvils.Count : 0]
            };
            for (int i = 0; i < json.anvils.Length; i++)
            {
                AnvilRecord src = file.anvils[i];
                if (src == null)
                {
                    // A null record aborts the whole save; Save catches this and returns false.
                    throw new System.IO.InvalidDataException("An anvil record was null.");
                }
                json.anvils[i] = new AnvilRecordJson
                {
                    id = src.id ?? "",
                    scene = src.scene ?? "",
                    x = src.x,
                    y = src.y,
                    z = src.z,
                    rotY = src.rotY,
                    usesLeft = src.usesLeft
                };
            }
            var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(AnvilSaveJson));
            using (var stream = new System.IO.MemoryStream())
            {
                serializer.WriteObject(stream, json);
                // The serializer writes UTF-8 bytes into the memory stream, and they are decoded
                // here into the string Save writes to disk.
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static AnvilSaveJson ParseAnvilJson(string json)
        {
            var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(AnvilSaveJson));
            using (var stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
            {
                // The as-cast gives null for an unexpected object type. Malformed JSON throws
                // instead, and both callers catch that.
                return serializer.ReadObject(stream) as AnvilSaveJson;
            }
        }
    }
}
