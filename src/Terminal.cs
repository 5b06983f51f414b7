/*
 * Builds, places and refreshes a terminal model made of cubes without colliders, with Tick driving
 * all of it. A placement is a pose string of the form "sceneId|x,y,z,qx,qy,qz,qw,standing". The
 * host or single player creates it from a saved truck-relative pose or an automatic spot, applies
 * it locally and publishes it through Net. Other clients poll Net.ReadPose twice a second and
 * apply a pose only when it belongs to their current scene. All state is static and is reset
 * whenever the LevelGenerator instance changes. The host can also enter a placing mode that
 * follows the camera ray until it is confirmed or cancelled.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityInput = BepInEx.UnityInput;

namespace TruckItemTerminal
{
    internal static class Terminal
    {
        /// <summary>
        /// Height of the model's origin above the floor when it stands on its pedestal; the
        /// pedestal's foot sits at -1.23 local, just above the floor.
        /// </summary>
        internal const float MountHeight = 1.25f;
        private static GameObject root, pedestal;
        private static TextMeshPro screen;
        private static LevelGenerator level;
        /// <summary>
        /// The last pose handed to Apply; it stops clients from re-applying the same pose and is
        /// restored when placing is cancelled.
        /// </summary>
        private static string appliedPose;
        /// <summary>
        /// A readyTime of -1 means the current scene has not yet been seen as ready.
        /// </summary>
        private static float nextCheck, nextScreen, readyTime = -1f;
        /// <summary>
        /// hostPlaced limits automatic host placement to once per level.
        /// </summary>
        private static bool hostPlaced, placeValid;
        private static string poseBeforePlacing;

        internal static bool Exists => root != null;
        internal static bool Placing { get; private set; }
        private static bool SceneHasTruck => SemiFunc.RunIsLevel() || SemiFunc.RunIsLobby() || SemiFunc.RunIsShop();

        internal static Camera Cam => GameDirector.instance != null && GameDirector.instance.MainCamera != null
            ? GameDirector.instance.MainCamera : Camera.main;

        internal static void Tick()
        {
            if (!Plugin.ManagersReady()) return;
            // A new LevelGenerator means a new scene, so the old model is destroyed and placement
            // starts over.
            if (!ReferenceEquals(level, LevelGenerator.Instance))
            {
                level = LevelGenerator.Instance;
                if (root != null) Object.Destroy(root);
                root = null;
                readyTime = -1f;
                appliedPose = null;
                hostPlaced = false;
                Placing = false;
            }
            if (!Host.SceneReady || !SceneHasTruck) return;
            // Records the first ready tick; the host places only after more than half a second has
            // passed since then.
            if (readyTime < 0f) readyTime = Time.time;
            if (Placing)
            {
                UpdatePlacing();
                return;
            }
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 0.5f;
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    if (!hostPlaced && Time.time - readyTime > 0.5f) { hostPlaced = true; HostPlace(); }
                }
                else
                {
                    var pose = Net.ReadPose();
                    // The scene prefix with its '|' keeps a pose left over from an earlier level
                    // from being applied here.
                    if (pose != null && pose != appliedPose && pose.StartsWith(SceneId() + "|")) Apply(pose);
                }
            }
            if (root != null && screen != null && Time.time >= nextScreen)
            {
                nextScreen = Time.time + 1f;
                UpdateScreen();
            }
        }

        private static string SceneId()
        {
            var run = RunManager.instance;
            // '|' is stripped from the level name so that the last '|' in a pose always marks the
            // float part. For example, a level named "Arena" after 3 completed levels gives
            // "Arena:3".
            return (run.levelCurrent != null ? run.levelCurrent.name.Replace("|", "") : "?")
                + ":" + run.levelsCompleted;
        }

        /// <summary>
        /// There is one saved pose per area type: shop, lobby, or any other level.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<string> SavedPose => SemiFunc.RunIsShop()
            ? Plugin.PoseShop : SemiFunc.RunIsLobby() ? Plugin.PoseLobby : Plugin.PoseLevel;

        private static void HostPlace()
        {
            var anchor = Truck.Anchor;
            if (anchor == null) { Plugin.Log.LogWarning("Kein Truck gefunden, das Terminal wird hier nicht aufgestellt."); return; }
            // A saved pose is 8 floats in anchor space, turned back into world space here, so the
            // placement follows the truck. An empty or malformed value falls through to AutoPlace.
            var v = ParseFloats(SavedPose.Value, 0, 8);
            if (v != null)
            {
                HostApply(anchor.position + anchor.rotation * new Vector3(v[0], v[1], v[2]),
                    anchor.rotation * new Quaternion(v[3], v[4], v[5], v[6]), v[7] > 0.5f);
                return;
            }
            AutoPlace();
        }

        private static void AutoPlace()
        {
            if (Truck.FindWall(out var position, out var rotation))
            {
                HostApply(position, rotation, false);
                return;
            }
            Plugin.Log.LogInfo("Keine freie Truck-Wand gefunden, das Terminal steht frei. Der Host kann es im Terminal versetzen.");
            var center = Truck.Center;
            // Without a wall spot the model stands 0.6 m from the center, horizontally toward the
            // anchor, and faces back toward the center. World forward is used when the anchor sits
            // almost directly above the center.
            var push = Truck.Anchor.position - center;
            push.y = 0;
            push = push.sqrMagnitude < 0.01f ? Vector3.forward : push.normalized;
            HostApply(center + push * 0.6f + Vector3.up * MountHeight, Quaternion.LookRotation(-push), true);
        }

        internal static void ResetPlace()
        {
            // Clears only the entry for the current area type.
            SavedPose.Value = "";
            AutoPlace();
        }

        private static void HostApply(Vector3 p, Quaternion q, bool standing)
        {
            // Four decimals per value; the standing flag is written as 1 or 0.
            var pose = SceneId() + "|" + Floats(p.x, p.y, p.z, q.x, q.y, q.z, q.w, standing ? 1f : 0f);
            Apply(pose);
            Net.PublishPose(pose);
            Plugin.Log.LogInfo("Terminal aufgestellt: " + pose);
        }

        private static void Apply(string pose)
        {
            // The pose is stored before it is parsed, so a malformed pose still counts as applied
            // and is not retried.
            appliedPose = pose;
            var v = ParseFloats(pose.Substring(pose.LastIndexOf('|') + 1), 0, 8);
            if (v == null) return;
            // The model is built lazily on the first valid pose.
            if (root == null) Build();
            root.transform.position = new Vector3(v[0], v[1], v[2]);
            root.transform.rotation = new Quaternion(v[3], v[4], v[5], v[6]);
            pedestal.SetActive(v[7] > 0.5f);
        }

        private static string Floats(params float[] values)
        {
            var parts = new string[values.Length];
            for (var i = 0; i < parts.Length; i++)
                parts[i] = values[i].ToString("0.####", CultureInfo.InvariantCulture);
            return string.Join(",", parts);
        }

        /// <summary>
        /// Returns null for empty text, for fewer than start + count parts, or for any part that
        /// fails to parse; extra parts are ignored.
        /// </summary>
        private static float[] ParseFloats(string text, int start, int count)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var parts = text.Split(',');
            if (parts.Length < start + count) return null;
            var result = new float[count];
            for (var i = 0; i < count; i++)
            {
                if (!float.TryParse(parts[start + i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]))
                    return null;
            }
            return result;
        }

        internal static void StartPlacing()
        {
            if (root == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // The current pose is remembered so that Escape can restore it.
            poseBeforePlacing = appliedPose;
            placeValid = false;
            Placing = true;
        }

        private static void UpdatePlacing()
        {
            // Called on each placing tick, which keeps the escape menu disabled while Escape is
            // read below.
            GameDirector.instance.SetDisableEscMenu(0.2f);
            var cam = Cam;
            if (cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward,
                out var hit, 5f, Truck.StaticMask, QueryTriggerInteraction.Ignore))
            {
                var n = new Vector3(hit.normal.x, 0, hit.normal.z);
                // A face with |normal.y| below 0.4 is treated as a wall: the model sits on the hit
                // point, facing out along the normal, with no pedestal. A face with normal.y above
                // 0.7 is floor: the model is lifted by MountHeight, turned horizontally toward the
                // camera, and given its pedestal. Any other face leaves the model where it was and
                // blocks confirmation.
                var wall = Mathf.Abs(hit.normal.y) < 0.4f;
                placeValid = wall || hit.normal.y > 0.7f;
                if (placeValid)
                {
                    if (!wall)
                    {
                        n = cam.transform.position - hit.point;
                        n.y = 0;
                        if (n.sqrMagnitude < 0.01f) n = Vector3.forward;
                    }
                    root.transform.position = wall ? hit.point : hit.point + Vector3.up * MountHeight;
                    root.transform.rotation = Quaternion.LookRotation(n.normalized);
                    pedestal.SetActive(!wall);
                }
            }
            // Cancelling puts back the pose that was active before placing began.
            if (UnityInput.Current.GetKeyDown(KeyCode.Escape))
            {
                Placing = false;
                Apply(poseBeforePlacing);
                return;
            }
            if (placeValid && UnityInput.Current.GetKeyDown(Plugin.KeyOpen.Value))
            {
                Placing = false;
                TerminalUi.BlockKey();
                var position = root.transform.position;
                var rotation = root.transform.rotation;
                var standing = pedestal.activeSelf;
                var anchor = Truck.Anchor;
                // The inverse of HostPlace's conversion, so the saved pose is relative to the
                // truck. Without an anchor nothing is saved, but the pose is still applied and
                // published.
                if (anchor != null)
                {
                    var inverse = Quaternion.Inverse(anchor.rotation);
                    var relative = inverse * (position - anchor.position);
                    var relativeRotation = inverse * rotation;
                    SavedPose.Value = Floats(relative.x, relative.y, relative.z,
                        relativeRotation.x, relativeRotation.y, relativeRotation.z, relativeRotation.w,
                        standing ? 1f : 0f);
                }
                HostApply(position, rotation, standing);
            }
        }

        internal static bool LookedAt()
        {
            var cam = Cam;
            if (root == null || cam == null) return false;
            // The target is 15 cm in front of the model. It counts as looked at within 2.6 m and
            // 20° of the view direction, with no static geometry in between.
            var target = root.transform.position + root.transform.forward * 0.15f;
            var to = target - cam.transform.position;
            if (to.magnitude > 2.6f || Vector3.Angle(cam.transform.forward, to) > 20f) return false;
            return !Physics.Linecast(cam.transform.position, target, Truck.StaticMask, QueryTriggerInteraction.Ignore);
        }

        internal static bool InReach(float distance)
        {
            var cam = Cam;
            if (cam == null) return false;
            // Near the model always counts; when OnlyAtTerminal is off, anywhere inside the truck
            // counts too.
            if (root != null && Vector3.Distance(root.transform.position, cam.transform.position) <= distance)
                return true;
            return !Plugin.OnlyAtTerminal.Value && Truck.Inside(cam.transform.position);
        }

        private static void UpdateScreen()
        {
            var deployed = 0;
            var items = ItemManager.instance.spawnedItems;
            // Counts spawned items that Host.IsManaged accepts and whose purchase stat is above
            // zero.
            for (var i = 0; i < items.Count; i++)
                if (items[i] != null && Host.IsManaged(items[i].item) && SemiFunc.StatGetItemsPurchased(items[i].item.name) > 0)
                    deployed++;
            var status = SemiFunc.RunIsShop() ? "SHOP" : deployed + Plugin.L(" im Einsatz", " deployed");
            screen.text = "<size=130%><b>ITEM-TERMINAL</b></size>\n" + status + "\n<color=#FFB347>["
                + Plugin.KeyOpen.Value + "]</color>";
        }

        private static Shader FindShader(params string[] names)
        {
            for (var i = 0; i < names.Length; i++)
            {
                var shader = Shader.Find(names[i]);
                if (shader != null) return shader;
            }
            // If no named shader exists, the shader of any mesh renderer in the scene is borrowed;
            // the result can still be null.
            var renderer = Object.FindFirstObjectByType<MeshRenderer>();
            return renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.shader : null;
        }

        private static Material Mat(Color color, bool glow)
        {
            var shader = glow
                ? FindShader("Unlit/Color", "Standard", "Sprites/Default")
                : FindShader("Standard", "Diffuse", "Unlit/Color");
            var material = new Material(shader) { color = color };
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.25f);
            // Glowing materials also get emission in their own color when the shader supports it.
            if (glow && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color);
            }
            return material;
        }

        private static GameObject Box(Transform parent, Vector3 position, Vector3 size, float tilt, Material material)
        {
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed at once rather than at frame end, so the model never blocks
            // physics or the placement raycasts. tilt rotates about local X.
            Object.DestroyImmediate(box.GetComponent<Collider>());
            box.transform.SetParent(parent, false);
            box.transform.localPosition = position;
            box.transform.localScale = size;
            box.transform.localRotation = Quaternion.Euler(tilt, 0, 0);
            box.GetComponent<MeshRenderer>().sharedMaterial = material;
            return box;
        }

        /// <summary>
        /// Local +z is the front. The glow panel's front face is at z 0.12, the keypad has 3 rows
        /// of 8 keys tilted 20°, and the pedestal's post spans -1.25 to -0.24 below the screen.
        /// </summary>
        private static void Build()
        {
            root = new GameObject("Truck Item Terminal");
            var r = root.transform;
            var casing = Mat(new Color(0.17f, 0.19f, 0.2f), false);
            var dark = Mat(new Color(0.07f, 0.08f, 0.08f), false);
            var orange = Mat(new Color(0.9f, 0.45f, 0.08f), false);
            var glow = Mat(new Color(0.015f, 0.09f, 0.05f), true);
            var green = Mat(new Color(0.25f, 1f, 0.45f), true);
            var amber = Mat(new Color(1f, 0.65f, 0.15f), true);
            // Gehäuse
            Box(r, new Vector3(0, 0, 0.05f), new Vector3(0.66f, 0.5f, 0.1f), 0, casing);
            Box(r, new Vector3(0, 0.02f, 0.105f), new Vector3(0.58f, 0.4f, 0.02f), 0, dark);
            Box(r, new Vector3(0, 0.02f, 0.115f), new Vector3(0.53f, 0.35f, 0.01f), 0, glow);
            Box(r, new Vector3(0, 0.265f, 0.06f), new Vector3(0.66f, 0.03f, 0.13f), 0, orange);
            // Tastenfeld
            Box(r, new Vector3(0, -0.29f, 0.14f), new Vector3(0.6f, 0.03f, 0.2f), 20, casing);
            for (var row = 0; row < 3; row++)
                for (var col = 0; col < 8; col++)
                    Box(r, new Vector3(-0.23f + col * 0.0657f, -0.262f - row * 0.018f, 0.09f + row * 0.05f),
                        new Vector3(0.05f, 0.015f, 0.036f), 20, dark);
            Box(r, new Vector3(0.25f, -0.215f, 0.105f), new Vector3(0.025f, 0.015f, 0.01f), 0, green);
            Box(r, new Vector3(0.21f, -0.215f, 0.105f), new Vector3(0.025f, 0.015f, 0.01f), 0, amber);
            // Fuß
            pedestal = new GameObject("Fuß");
            pedestal.transform.SetParent(r, false);
            Box(pedestal.transform, new Vector3(0, -0.745f, 0.05f), new Vector3(0.14f, 1.01f, 0.08f), 0, casing);
            Box(pedestal.transform, new Vector3(0, -1.23f, 0.08f), new Vector3(0.45f, 0.04f, 0.4f), 0, dark);
            // Bildschirm
            var s = new GameObject("Bildschirm");
            s.transform.SetParent(r, false);
            s.transform.localPosition = new Vector3(0, 0.02f, 0.124f);
            // Turned 180° about Y so the text reads from the front and sits just before the glow
            // panel.
            s.transform.localRotation = Quaternion.Euler(0, 180, 0);
            screen = s.AddComponent<TextMeshPro>();
            if (TruckScreenText.instance != null && TruckScreenText.instance.textMesh != null)
                screen.font = TruckScreenText.instance.textMesh.font;
            screen.rectTransform.sizeDelta = new Vector2(0.5f, 0.32f);
            screen.alignment = TextAlignmentOptions.Center;
            screen.enableAutoSizing = true;
            screen.fontSizeMin = 0.05f;
            screen.fontSizeMax = 0.8f;
            screen.color = new Color(0.35f, 1f, 0.5f);
            UpdateScreen();
            var glowObject = new GameObject("Licht");
            glowObject.transform.SetParent(r, false);
            // A small point light 0.35 m in front of the screen lights up the nearby surfaces.
            glowObject.transform.localPosition = new Vector3(0, 0.05f, 0.35f);
            var light = glowObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.4f, 1f, 0.55f);
            light.range = 1.4f;
            light.intensity = 0.8f;
            light.shadows = LightShadows.None;
        }
    }
}
