/*
 * Adds a clickable zombie-mode icon to the boarding screen's Panel after each
 * BoardingPass.Initialize and keeps every such icon showing the current mode's sprite. The base
 * sprite is built from a badge texture the first time it is needed. At that point two recolored
 * copies are also made by copying the texture through a render texture and changing the hue of its
 * green pixels. SetIconMode, and RestoreIconFromSettings through it, changes the shared mode and
 * updates all live icons. A mode set before any sprite exists is remembered and applied to the
 * next button built.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using System;

namespace MivaRo.SmartZombies
{
    [HarmonyPatch(typeof(BoardingPass), "Initialize")]
    internal static class ZombieModeBoardingPassPatch
    {
        /// <summary>
        /// Cached together on the first successful lookup; a null recolored sprite falls back to
        /// the base one.
        /// </summary>
        private static Sprite undeadEncounterSprite;
        private static Sprite normalModeSprite;
        private static Sprite chaosModeSprite;

        internal enum IconMode { Original, Normal, Chaos }

        /// <summary>
        /// Every icon Image created so far; entries destroyed along with their scene compare as
        /// null and are dropped on the next SetIconMode.
        /// </summary>
        private static readonly List<Image> iconImages = new List<Image>();
        private static IconMode currentMode = IconMode.Original;

        [HarmonyPostfix]
        private static void Postfix(BoardingPass __instance)
        {
            if (__instance == null) return;

            Transform panel = FindDeepChild(
                __instance.transform, "Panel");
            if (panel == null) { SmartZombiesPlugin.LogMessage("Zombie Mode: BoardingPass Panel not found!"); return;}
            
            // Find checks only direct children, so repeated Initialize calls on one pass keep a
            // single button.
            if (panel.Find("ZombieModeButton") != null) return;
            
            Sprite sprite = GetUndeadEncounterSprite();
            if (sprite == null) { SmartZombiesPlugin.LogMessage("Zombie Mode: Undead Encounter sprite not found!"); return;}

            GameObject go = new GameObject(
                "ZombieModeButton",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(Button));

            go.transform.SetParent(panel, false);

            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // Anchored at the Panel centre and offset right and down; the 90 by 90 rectangle
            // scaled by 0.76 appears about 68.4 by 68.4 units.
            rect.anchoredPosition = new Vector2(
                130.3115f, -70.3395f);
            rect.sizeDelta = new Vector2(90f, 90f);
            rect.localScale = new Vector3(0.76f,
                0.76f, 0.76f);

            Image img = go.GetComponent<Image>();
            img.sprite = GetCurrentSprite();
            img.type = Image.Type.Simple;
            img.preserveAspect = true;
            img.color = UnityEngine.Color.white;
            iconImages.Add(img);

            Button button = go.GetComponent<Button>();
            button.targetGraphic = img;
            button.onClick.AddListener(() => ZombieModeUI.Open(__instance));

            SmartZombiesPlugin.LogMessage("Zombie Mode: Button successfully created!");
        }

        internal static void SetIconMode(IconMode mode)
        {
            currentMode = mode;
            Sprite sprite = GetCurrentSprite();
            // With no sprite loaded, only currentMode changes; Postfix applies it via
            // GetCurrentSprite when it later builds a button.
            if (sprite == null) return;

            // Iterates backwards so RemoveAt does not shift entries not yet visited.
            for (int i = iconImages.Count - 1; i >= 0; i--)
            {
                if (iconImages[i] == null)
                {
                    iconImages.RemoveAt(i);
                    continue;
                }

                iconImages[i].sprite = sprite;
            }

            SmartZombiesPlugin.LogMessage("Zombie Mode: Icon changed to " + mode.ToString());
        }

        private static Sprite GetCurrentSprite()
        {
            switch (currentMode)
            {
                case IconMode.Normal:
                    return normalModeSprite ?? undeadEncounterSprite;
                case IconMode.Chaos:
                    return chaosModeSprite ?? undeadEncounterSprite;
                default:
                    return undeadEncounterSprite;
            }
        }

        private static Sprite GetUndeadEncounterSprite()
        {
            if (undeadEncounterSprite != null)
                return undeadEncounterSprite;

            if (GUIManager.instance == null)
                return null;

            BadgeManager badgeManager =
                GUIManager.instance.mainBadgeManager;

            if (badgeManager == null || badgeManager.badgeData == null)
                return null;

            foreach (BadgeData data in badgeManager.badgeData)
            {
                // Only the first badge with visualID 46 whose icon is a Texture2D is used; without
                // a match nothing is cached and the search repeats next call.
                if (data == null || data.visualID != 46)
                {
                    continue;
                }

                if (!(data.icon is Texture2D icon))
                {
                    continue;
                }

                undeadEncounterSprite = Sprite.Create(
                    icon,
                    new Rect(0, 0, icon.width, icon.height),
                    new Vector2(0.5f, 0.5f));
                // Hue uses Unity's 0 to 1 scale: 0 is red and 0.09 is about 32 degrees, an orange.
                normalModeSprite = CreateRecoloredSprite(icon, 0.09f);
                chaosModeSprite = CreateRecoloredSprite(icon, 0f);

                SmartZombiesPlugin.LogMessage(
                    "Zombie Mode: Original and recolored icons created!");
                return undeadEncounterSprite;
            }

            return null;
        }

        private static Sprite CreateRecoloredSprite(
            Texture2D source, float targetHue)
        {
            Texture2D readableTexture = CopyReadableTexture(source);
            if (readableTexture == null) return null;

            Color[] pixels = readableTexture.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color pixel = pixels[i];
                if (pixel.a <= 0.01f)
                    continue;

                // Green must exceed red by over 8 percent and blue by over 5 percent: (0.2, 0.5,
                // 0.3) passes since 0.5 > 0.216 and 0.5 > 0.315, while (0.01, 0.014, 0.01) fails
                // the 0.015 floor.
                bool isGreenAccent =
                    pixel.g > pixel.r * 1.08f
                    && pixel.g > pixel.b * 1.05f
                    && pixel.g > 0.015f;

                if (!isGreenAccent)
                    continue;

                Color.RGBToHSV(pixel, out float h, out float s, out float v);
                h = targetHue;
                // Saturation is raised to at least 0.65 so pale greens still show the new hue;
                // brightness and alpha are kept.
                s = Mathf.Max(s, 0.65f);

                Color recolored = Color.HSVToRGB(h, s, v);
                recolored.a = pixel.a;
                pixels[i] = recolored;
            }

            readableTexture.SetPixels(pixels);
            readableTexture.Apply();

            Sprite sprite = Sprite.Create(
                readableTexture,
                new Rect(0, 0,
                    readableTexture.width,
                    readableTexture.height),
                new Vector2(0.5f, 0.5f));

            return sprite;
        }

        private static Texture2D CopyReadableTexture(Texture2D source)
        {
            // GetPixels needs a CPU-readable texture, so the source is drawn on the GPU into a
            // temporary render texture and read back.
            RenderTexture renderTexture = RenderTexture.GetTemporary(
                source.width, source.height, 0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);

            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, renderTexture);
                // ReadPixels reads from the active render texture, so this must precede it.
                RenderTexture.active = renderTexture;

                Texture2D readableTexture = new Texture2D(
                    source.width, source.height,
                    TextureFormat.ARGB32, false);
                readableTexture.ReadPixels(
                    new Rect(0, 0, source.width, source.height),
                    0, 0);
                readableTexture.Apply();

                return readableTexture;
            }
            finally
            {
                // The previous render target is restored and the temporary texture released even
                // if the copy throws.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(renderTexture);
            }
        }

        private static Transform FindDeepChild(
            Transform parent, string name)
        {
            // Depth-first pre-order: a child is tested before its descendants and later siblings,
            // and the first match wins.
            foreach (Transform child in parent)
            {
                if (child.name == name)
                    return child;

                Transform found =
                    FindDeepChild(child, name);

                if (found != null)
                    return found;
            }

            return null;
        }

        internal static void RestoreIconFromSettings()
        {
            // With spawning off the icon is the original regardless of chaosMode; with spawning
            // on, chaosMode chooses Chaos over Normal.
            if (!ZombieModeSettings.Data.automaticZombieSpawning)
            {
                SetIconMode(IconMode.Original);
                return;
            }

            if (ZombieModeSettings.Data.chaosMode)
            {
                SetIconMode(IconMode.Chaos);
                return;
            }

            SetIconMode(IconMode.Normal);
        }
    }
}
