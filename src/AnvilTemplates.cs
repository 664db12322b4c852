/*
 * Builds the scene objects of the anvil: the placed anvil (a box with a collider the interaction
 * can hit), the placement preview coloured by whether the spot is valid, and the world drop
 * object the game uses when the Portable Anvil item is dropped.
 */
using System;
using Tableflip;
using UnityEngine;

namespace GarreRel.FateMinecraftAnvil
{
    internal static class AnvilTemplates
    {
        private static readonly Vector3 Size = new Vector3(1.2f, 1f, 0.7f);
        private static readonly Color AnvilColor = new Color32(86, 90, 98, 255);
        private static readonly Color ValidColor = new Color(0.4f, 1f, 0.45f, 0.5f);
        private static readonly Color InvalidColor = new Color(1f, 0.35f, 0.3f, 0.5f);

        /// <summary>
        /// Names the visual the anvils are built from, for the log.
        /// </summary>
        public static string Source { get { return "box"; } }

        /// <summary>
        /// An inactive anvil at the record's position and yaw on the given layer, or null when it
        /// cannot be built.
        /// </summary>
        public static GameObject CreatePlaced(AnvilRecord record, int layer, out string visual)
        {
            visual = Source;
            try
            {
                GameObject root = new GameObject("FATE_PlacedAnvil_" + record.id);
                root.SetActive(false);
                root.layer = layer;
                root.transform.SetPositionAndRotation(new Vector3(record.x, record.y, record.z), Quaternion.Euler(0f, record.rotY, 0f));
                AddBox(root, AnvilColor);
                return root;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("ANVIL_SPAWN: could not build an anvil: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The preview has no collider, so the ground under the mouse is never hidden by it.
        /// </summary>
        public static GameObject CreatePreview()
        {
            GameObject preview = new GameObject("FATE_AnvilPreview");
            preview.AddComponent<MeshRenderer>().material.color = InvalidColor;
            return preview;
        }

        public static void SetPreviewValid(GameObject preview, bool valid)
        {
            MeshRenderer renderer = preview != null ? preview.GetComponent<MeshRenderer>() : null;
            if (renderer != null) renderer.material.color = valid ? ValidColor : InvalidColor;
        }

        /// <summary>
        /// Gives the Portable Anvil the drop object of an item already in the database, or a box
        /// kept across scenes when there is none; an anvil that already has one keeps it.
        /// </summary>
        public static void EnsureWorldDropPrefab(FateDB db)
        {
            if (db.worldDropPrefabs.TryGetValue(AnvilItem.RefId, out GameObject existing) && existing != null)
            {
                return;
            }
            GameObject prefab = null;
            foreach (GameObject candidate in db.worldDropPrefabs.Values)
            {
                if (candidate != null)
                {
                    prefab = candidate;
                    break;
                }
            }
            if (prefab == null)
            {
                prefab = new GameObject("FATE_AnvilDrop");
                prefab.SetActive(false);
                AddBox(prefab, AnvilColor);
                UnityEngine.Object.DontDestroyOnLoad(prefab);
            }
            db.worldDropPrefabs[AnvilItem.RefId] = prefab;
        }

        private static void AddBox(GameObject go, Color color)
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, Size.y * 0.5f, 0f);
            box.size = Size;
            go.AddComponent<MeshRenderer>().material.color = color;
        }
    }
}
