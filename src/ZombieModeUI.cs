/*
 * The zombie-mode menu opened by the boarding-pass button. It is built once in code over the
 * boarding pass as a dark panel with one row per setting: a toggle for each switch and a number
 * field for each amount, each with its localized label and, where the table has one, its localized
 * description. Normal and chaos mode act as one choice, so turning one on turns the other off. Every
 * change writes ZombieModeSettings.Data, keeps numbers inside the ranges that Normalize enforces,
 * saves the file and updates the button icon. The two reset buttons reload every control from the
 * restored defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace MivaRo.SmartZombies
{
    /// <summary>
    /// All state is static, so only one menu exists at a time, and refreshers always belong to the
    /// controls of the current menu.
    /// </summary>
    internal static class ZombieModeUI
    {
        /// <summary>
        /// This is both the vertical step between rows and the height of every text box.
        /// </summary>
        private const float RowHeight = 34f;

        private static GameObject menu;
        /// <summary>
        /// This is the Y offset from the top of the menu for the next row. Build starts it at -20,
        /// and each heading, label, toggle or number row lowers it by RowHeight, so the first
        /// heading sits at -20 and the second at -54.
        /// </summary>
        private static float nextRowY;
        /// <summary>
        /// One entry per control; each puts the current value of Data back into its control without
        /// firing its listener.
        /// </summary>
        private static readonly List<Action> refreshers = new List<Action>();

        /// <summary>
        /// Load may replace Data with a new object, so the controls read it through the property
        /// each time.
        /// </summary>
        private static ZombieModeSettingsData D => ZombieModeSettings.Data;

        internal static void Open(BoardingPass pass)
        {
            if (pass == null) return;

            // The menu is kept and shown again while its boarding pass lives; a new pass gets a
            // new menu.
            if (menu == null || menu.transform.parent != pass.transform)
            {
                // A menu destroyed along with its old pass compares equal to null under Unity's
                // object equality, so it is rebuilt for the new pass as well.
                if (menu != null) UnityEngine.Object.Destroy(menu);
                Build(pass.transform);
            }

            // Refreshing before showing makes settings changed or reloaded while the menu was
            // hidden appear in the controls.
            Refresh();
            menu.SetActive(true);
            // Making the menu the last sibling draws it over the pass's other children.
            menu.transform.SetAsLastSibling();
            SmartZombiesPlugin.LogMessage("Zombie Mode: Menu opened.");
        }

        private static void Build(Transform parent)
        {
            // The old controls are gone, so their refreshers are dropped before new ones are
            // collected.
            refreshers.Clear();
            nextRowY = -20f;

            // Anchors from (0,0) to (1,1) with the zero offsets CreateRect sets stretch the panel
            // over the whole pass.
            menu = CreateRect("ZombieModeMenu", parent, new Vector2(0f, 0f), new Vector2(1f, 1f));
            menu.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.92f);

            AddHeading("ZOMBIE MODE");
            // A negative x makes AddButton pin this button to the top-right corner. It only hides
            // the menu, which Open shows again.
            AddButton("X", new Vector2(-30f, -20f), () => menu.SetActive(false));

            AddHeading("ZOMBIE SETTINGS");
            AddHeading("SPAWN SETTINGS");
            AddToggle("Automatic Zombie Spawning", null, () => D.automaticZombieSpawning, v => D.automaticZombieSpawning = v);
            AddNumber("Zombie Count", () => D.zombieCount, v => D.zombieCount = (int)v, 1f, 10f, true);
            AddLabel("Zombie Spawn Mode", null);
            // Normal and chaos mode each set the other to the opposite value, so exactly one is on
            // after either toggle changes: turning normal off turns chaos on.
            AddToggle("Normal Mode", "A new group spawns only after all zombies from the previous group have been defeated. The spawn interval begins after the group is cleared.",
                () => D.normalMode, v => { D.normalMode = v; D.chaosMode = !v; });
            AddToggle("Chaos Mode", "New groups spawn at the set interval, regardless of whether zombies from previous groups are still alive. Multiple groups can be active at once.",
                () => D.chaosMode, v => { D.chaosMode = v; D.normalMode = !v; });
            // With no key the text is shown as given at size 13, so the warning is localized here
            // rather than in AddLabel.
            AddLabel(null, ZombieModeLocalization.Get("ChaosModeWarningDescription"));
            AddLabel("Spawn Near Players", null);
            // Normalize turns 0 or less into 12 before its 5-100 clamp, so the row leaves the low end to it.
            AddNumber("Spawn Distance", () => D.spawnDistance, v => { D.spawnDistance = v; ZombieModeSettings.Normalize(D); }, float.NegativeInfinity, 100f, false);
            AddToggle("Zombie Respawn", null, () => D.zombieRespawn, v => D.zombieRespawn = v);
            // Spawn interval is held to 10-1200, initial delay to 0-600 and lifetime to 3-10, so
            // typing 5 for the interval stores 10.
            AddNumber("Spawn Interval", () => D.spawnInterval, v => D.spawnInterval = v, 10f, 1200f, false);
            AddNumber("Initial Spawn Delay", () => D.initialSpawnDelay, v => D.initialSpawnDelay = v, 0f, 600f, false);
            AddNumber("Zombie Lifetime", () => D.zombieLifetime, v => D.zombieLifetime = v, 3f, 10f, false);
            AddToggle("Wake On Spawn", "Zombies spawned by this mod's spawner immediately get up instead of sleeping. This does not affect zombies spawned by the vanilla game or other mods.",
                () => D.wakeOnSpawn, v => D.wakeOnSpawn = v);

            AddHeading("SMART ZOMBIE FEATURES");
            AddHeading("ZOMBIE ABILITIES");
            AddToggle("Climbing Lunge", "Allows zombies to perform sudden upward lunges while climbing walls and rock surfaces.", () => D.climbingLunge, v => D.climbingLunge = v);
            AddToggle("Helping Hand", "Allows players to help zombies while they are climbing.", () => D.helpingHand, v => D.helpingHand = v);
            AddToggle("Item Throwing", "Allows zombies to pick up items and throw them at players.", () => D.itemThrowing, v => D.itemThrowing = v);
            AddToggle("Kicking", "Allows zombies to kick players.", () => D.kicking, v => D.kicking = v);
            AddToggle("Grabbing", "Allows zombies to grab players.", () => D.grabbing, v => D.grabbing = v);
            AddToggle("Aggressive Running", "Zombie speed increases as players move away.", () => D.aggressiveRunning, v => D.aggressiveRunning = v);
            AddToggle("Zombie Boost", "Zombies can give each other a boost.", () => D.zombieBoost, v => D.zombieBoost = v);

            AddHeading("ENVIRONMENT INTERACTIONS");
            AddToggle("Banana Peel Slipping", "Allows zombies to slip on banana peels.", () => D.bananaPeelSlipping, v => D.bananaPeelSlipping = v);
            AddToggle("Beetle Interaction", "Enables zombie interactions with beetles, including targeting and attacks.", () => D.beetleInteraction, v => D.beetleInteraction = v);
            AddToggle("Condor Interaction", "Allows condors to target and carry zombies.", () => D.condorInteraction, v => D.condorInteraction = v);
            AddToggle("Frog Interaction", "Allows frogs to target zombies.", () => D.frogInteraction, v => D.frogInteraction = v);
            AddToggle("Jellyfish Interaction", "Allows zombies to slip on jellyfish.", () => D.jellyfishInteraction, v => D.jellyfishInteraction = v);
            AddToggle("Rain Slipping", "Allows zombies to slip during rainy conditions.", () => D.rainSlipping, v => D.rainSlipping = v);
            AddToggle("Spider Interaction", "Allows spiders to grab and kill zombies.", () => D.spiderInteraction, v => D.spiderInteraction = v);
            AddToggle("Venus Flytrap Interaction", "Allows Venus flytraps to capture zombies.", () => D.venusFlytrapInteraction, v => D.venusFlytrapInteraction = v);

            AddHeading("DEFAULT SETTINGS");
            // Both reset buttons share one row at x 120 and 360, and nextRowY is not lowered after
            // them.
            AddButton(ZombieModeLocalization.Get("SPAWN SETTINGS"), new Vector2(120f, nextRowY), () => Reset(ZombieModeSettings.ResetSpawnSettings));
            AddButton(ZombieModeLocalization.Get("SMART ZOMBIE FEATURES"), new Vector2(360f, nextRowY), () => Reset(ZombieModeSettings.ResetSmartFeatures));
        }

        private static void Refresh()
        {
            foreach (Action refresh in refreshers) refresh();
        }

        private static void Reset(Action reset)
        {
            // The reset runs first so that Refresh reads the restored defaults.
            reset();
            Refresh();
            ZombieModeBoardingPassPatch.RestoreIconFromSettings();
        }

        private static void Changed()
        {
            // Every accepted change from any control saves the whole settings file at once.
            ZombieModeSettings.Save();
            ZombieModeBoardingPassPatch.RestoreIconFromSettings();
            // A mode choice changes the other mode's toggle too.
            Refresh();
        }

        private static void AddHeading(string key)
        {
            Text text = CreateText(ZombieModeLocalization.Get(key), new Vector2(20f, nextRowY), 22);
            text.color = new Color(0.6f, 1f, 0.6f, 1f);
            nextRowY -= RowHeight;
        }

        private static void AddLabel(string key, string description)
        {
            // A null key shows the description text directly at size 13; a key is localized and
            // shown at size 16.
            CreateText(key == null ? description : ZombieModeLocalization.Get(key), new Vector2(20f, nextRowY), key == null ? 13 : 16);
            nextRowY -= RowHeight;
        }

        private static void AddToggle(string key, string description, Func<bool> get, Action<bool> set)
        {
            // The toggle box is 24 by 24, pinned to the menu's top-left corner at the current row.
            GameObject go = CreateRect(key, menu.transform, new Vector2(0f, 1f), new Vector2(0f, 1f));
            ((RectTransform)go.transform).anchoredPosition = new Vector2(20f, nextRowY);
            ((RectTransform)go.transform).sizeDelta = new Vector2(24f, 24f);
            Image box = go.AddComponent<Image>();
            Toggle toggle = go.AddComponent<Toggle>();
            toggle.targetGraphic = box;
            refreshers.Add(() =>
            {
                // SetIsOnWithoutNotify keeps Refresh from firing the listener. Firing it would
                // call set and Changed, and Changed calls Refresh again.
                toggle.SetIsOnWithoutNotify(get());
                // The box colour is set only here, so it follows a click once Changed has run
                // Refresh: green when on, grey when off.
                box.color = toggle.isOn ? new Color(0.3f, 0.8f, 0.3f, 1f) : new Color(0.5f, 0.5f, 0.5f, 1f);
            });
            toggle.onValueChanged.AddListener(v => { set(v); Changed(); });

            // The label sits at x 56, right of the box; a description, when given, goes further
            // right at x 320 in smaller type.
            CreateText(ZombieModeLocalization.Get(key), new Vector2(56f, nextRowY), 16);
            if (description != null)
                CreateText(ZombieModeLocalization.GetDescription(description), new Vector2(320f, nextRowY), 12);
            nextRowY -= RowHeight;
        }

        /// <summary>
        /// A typed value is clamped to the range Normalize keeps; text that does not parse leaves
        /// the setting unchanged and puts its value back in the field.
        /// </summary>
        private static void AddNumber(string key, Func<float> get, Action<float> set, float min, float max, bool whole)
        {
            GameObject go = CreateRect(key, menu.transform, new Vector2(0f, 1f), new Vector2(0f, 1f));
            ((RectTransform)go.transform).anchoredPosition = new Vector2(20f, nextRowY);
            ((RectTransform)go.transform).sizeDelta = new Vector2(80f, 26f);
            Image background = go.AddComponent<Image>();
            background.color = Color.white;
            InputField field = go.AddComponent<InputField>();
            field.targetGraphic = background;
            field.contentType = whole ? InputField.ContentType.IntegerNumber : InputField.ContentType.DecimalNumber;
            field.textComponent = CreateText("", Vector2.zero, 16, go.transform);
            field.textComponent.color = Color.black;

            // Values are written in the invariant culture so they read back through the invariant
            // parse below, whatever the system locale.
            refreshers.Add(() => field.text = get().ToString(CultureInfo.InvariantCulture));
            field.onEndEdit.AddListener(typed =>
            {
                // NumberStyles.Float allows no thousands separators, so "1,5" fails to parse and
                // the field simply shows the stored value again.
                if (float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                {
                    // Whole numbers are rounded before the clamp, and Math.Round rounds halves to
                    // even: Zombie Count 3.6 becomes 4, while 2.5 becomes 2.
                    value = Mathf.Clamp(whole ? (float)Math.Round(value) : value, min, max);
                    set(value);
                    Changed();
                }
                // The field is rewritten in both cases, so it always shows what was actually
                // stored: typing 2000 in Spawn Interval shows 1200.
                field.text = get().ToString(CultureInfo.InvariantCulture);
            });

            CreateText(ZombieModeLocalization.Get(key), new Vector2(110f, nextRowY), 16);
            nextRowY -= RowHeight;
        }

        private static void AddButton(string label, Vector2 position, Action onClick)
        {
            // A negative x means the offset is measured from the top-right corner. Such buttons
            // are 40 wide; all others are 220.
            bool fromRight = position.x < 0f;
            Vector2 anchor = fromRight ? new Vector2(1f, 1f) : new Vector2(0f, 1f);
            // The object name, "Button " plus the label, is what lookups by name find.
            GameObject go = CreateRect("Button " + label, menu.transform, anchor, anchor);
            ((RectTransform)go.transform).anchoredPosition = position;
            ((RectTransform)go.transform).sizeDelta = new Vector2(fromRight ? 40f : 220f, 30f);
            Image img = go.AddComponent<Image>();
            img.color = new Color(0.5f, 0.5f, 0.5f, 1f);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = img;
            button.onClick.AddListener(() => onClick());
            CreateText(label, Vector2.zero, 14, go.transform);
        }

        private static Text CreateText(string value, Vector2 position, int size, Transform parent = null)
        {
            // Text without a parent goes on the menu root and is 600 wide; text inside a control
            // is 200 wide. The top-left pivot makes the position its top-left corner.
            GameObject go = CreateRect("Text", parent ?? menu.transform, new Vector2(0f, 1f), new Vector2(0f, 1f));
            RectTransform rect = (RectTransform)go.transform;
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(parent == null ? 600f : 200f, RowHeight);
            Text text = go.AddComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = size;
            text.color = Color.white;
            text.text = value;
            return text;
        }

        private static GameObject CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            // Passing false keeps local values, so the anchors and offsets set next are relative
            // to the parent.
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            // Zero offsets make a stretched rect fill its anchors exactly. With a point anchor
            // they leave a zero size until the caller sets sizeDelta.
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return go;
        }
    }
}
