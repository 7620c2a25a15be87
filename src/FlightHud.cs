using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Birdheim
{
    /// <summary>
    /// The flying interface: the stamina bar is copied into a two tone bond gauge, the edges of the
    /// screen darken with strain, and where the bird is heading and where the eyes are aimed is marked.
    /// Everything in one place so the rest of mod does not ask.
    /// </summary>
    internal static class FlightHud
    {
        static GameObject s_bond;
        static CanvasGroup s_bondGroup;
        static GuiBar s_fast, s_slow;
        static TMPro.TMP_Text s_seconds, s_speed;
        static RawImage s_vignette;
        static Image s_blink;
        static TMPro.TMP_Text s_hints, s_readout;
        static string s_hintsFor;
        static float s_hintsSince;
        static Texture2D s_vignetteTexture;
        static RawImage s_heading, s_aim;
        static Texture2D s_ringTexture;
        static float s_show, s_pulse;
        const float BarWidth = 220f;
        /// <summary>The units the speed can be read in.</summary>
        public static readonly string[] SpeedUnits = { "m/s", "km/h", "mph" };
        static readonly string[] s_unitKeys = {
            Loc.N("flighthud.m_s"), Loc.N("flighthud.km_h"), Loc.N("flighthud.mph")
        };
        static readonly float[] s_perMetrePerSecond = { 1f, 3.6f, 2.236936f };
        const float HintsAt = 64f, HintsUnderSpeed = 46f;

        public static void Pulse(float strength = .7f) => s_pulse = Mathf.Max(s_pulse, strength);

        public static void Update(float dt)
        {
            var hud = Hud.instance;
            if (hud == null) return;
            bool flying = BirdFlight.Active;
            s_show = Mathf.MoveTowards(s_show, flying ? 1f : 0f, dt * (flying ? 2.5f : 4f));
            s_pulse = Mathf.MoveTowards(s_pulse, 0f, dt * 1.2f);

            if (s_bond == null && (s_show > 0f || s_pulse > 0f || BirdFlight.Blend > 0f)) Build(hud);
            if (s_bond == null) return;

            bool shown = s_show > 0.001f;
            if (s_bond.activeSelf != shown) s_bond.SetActive(shown);
            if (s_hints.gameObject.activeSelf != shown) s_hints.gameObject.SetActive(shown);
            // The hints are first aid, not furniture. Wear the new lot down after the seconds that
            // were asked for. Perched is its own lot of controls, so it has its own lot of hints.
            if (shown)
            {
                bool perched = Companion.Local != null && Companion.Local.State == Companion.Mode.ControlledPerched;
                string key = perched + "/" + Settings.PingKey.Value;
                if (key != s_hintsFor) { s_hintsFor = key; s_hints.text = Hints(perched); s_hintsSince = Time.time; }
                if (!flying) s_hintsSince = Time.time; // always in full when the bird is near

                float linger = Settings.FlightHintsFor.Value;
                float fade = linger <= 0f ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (Time.time - s_hintsSince - linger) / 1.5f);
                s_bondGroup.alpha = s_show;
                s_hints.alpha = s_show * .85f * fade;

                UpdateReadout(flying);
                UpdateSpeed(perched);

                float fill = Bond.StrengthFraction(Player.m_localPlayer);
                if (flying)
                {
                    s_fast.SetValue(fill);
                    s_slow.SetValue(fill);
                    s_seconds.text = Mathf.CeilToInt(Bond.Strength).ToString();
                    s_fast.SetColor(Color.Lerp(new Color(.55f, .72f, .95f), new Color(1f, .55f, .45f), BirdFlight.Strain));
                }
            }

            // Blink closes the eyes and opens them again somewhere else: black in over the first half,
            // gone over the second
            float blink = BirdFlight.Blend;
            float darkness = blink > 0f && blink < 1f
                ? Mathf.Pow(Mathf.Sin(Mathf.SmoothStep(0f, 1f, blink) * Mathf.PI), 2f) * .3f : 0f;
            // The end of a flight that no beat or valley can answer. Lids coming down, held briefly,
            // then opened again
            if (BirdFlight.Fading)
                darkness = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - Mathf.Abs(2f * blink - 1f)) * 1.6f));
            s_blink.color = new Color(0f, 0f, 0f, darkness);
            if (s_blink.gameObject.activeSelf != darkness > .002f) s_blink.gameObject.SetActive(darkness > .002f);

            float strain = flying ? Mathf.SmoothStep(0f, 1f, BirdFlight.Strain) : 0f;
            float intensity = Mathf.Max(s_pulse, Mathf.Lerp(s_show * .18f, .97f, strain));
            float spread = Mathf.Lerp(1.05f, 1.75f, strain);
            s_vignette.uvRect = new Rect(.5f - spread * .5f, .5f - spread * .5f, spread, spread);
            s_vignette.color = new Color(0.02f, 0.03f, 0.06f, intensity);
            bool vignetteShown = intensity > .002f;
            if (s_vignette.gameObject.activeSelf != vignetteShown) s_vignette.gameObject.SetActive(vignetteShown);

            // The HUD root is moved about, so the full screen layers are shifted back by its offset
            Vector2 offset = -(Vector2)hud.m_rootObject.transform.localPosition;
            ((RectTransform)s_vignette.transform).anchoredPosition = offset;
            ((RectTransform)s_blink.transform).anchoredPosition = offset;
        }

        static void Build(Hud hud)
        {
            var root = hud.m_rootObject.transform;
            var staminaBar = root.Find("staminapanel/Stamina");
            if (staminaBar == null) return;

            // Vignette first, behind everything else of the HUD
            var vignetteGo = new GameObject("Birdheim_Vignette", typeof(RectTransform), typeof(RawImage));
            s_vignette = vignetteGo.GetComponent<RawImage>();
            s_vignette.transform.SetParent(root, false);
            s_vignette.transform.SetAsFirstSibling();
            Stretch((RectTransform)s_vignette.transform);
            s_vignette.texture = VignetteTexture();
            s_vignette.raycastTarget = false;

            var blinkGo = new GameObject("Birdheim_Blink", typeof(RectTransform), typeof(Image));
            s_blink = blinkGo.GetComponent<Image>();
            s_blink.transform.SetParent(root, false);
            s_blink.transform.SetSiblingIndex(1); // above the vignette, below the rest of the HUD
            Stretch((RectTransform)s_blink.transform);
            s_blink.raycastTarget = false;
            s_blink.color = Color.clear;

            // The game's own stamina bar, copied: same sprite, same fill direction
            s_bond = Object.Instantiate(staminaBar.gameObject, root, false);
            s_bond.name = "Birdheim_Bond";
            s_bond.SetActive(true);
            var bond = (RectTransform)s_bond.transform;
            bond.anchorMin = bond.anchorMax = new Vector2(.5f, 0f);
            bond.pivot = new Vector2(.5f, 0f);
            bond.sizeDelta = new Vector2(BarWidth, 16f);
            bond.anchoredPosition = new Vector2(0f, 100f);

            s_bondGroup = s_bond.AddComponent<CanvasGroup>();
            s_bondGroup.interactable = false;
            s_bondGroup.blocksRaycasts = false;

            s_slow = s_bond.transform.Find("stamina_slow").GetComponent<GuiBar>();
            s_fast = s_bond.transform.Find("stamina_fast").GetComponent<GuiBar>();
            s_slow.SetWidth(BarWidth);
            s_fast.SetWidth(BarWidth);
            // Darker behind so the fast bar reads against it
            s_slow.SetColor(new Color(.35f, .38f, .45f));

            // And the running counter next to it wearing Birdheim's own symbol, not the game's bolt
            s_seconds = s_bond.transform.Find("StaminaText").GetComponent<TMPro.TMP_Text>();
            var feather = Icons.Feather();
            if (feather != null)
            {
                var icon = new GameObject("icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                icon.transform.SetParent(s_bond.transform, false);
                icon.sprite = feather;
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                var rect = (RectTransform)icon.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0f, .5f);
                rect.pivot = new Vector2(1f, .5f);
                rect.sizeDelta = new Vector2(30f, 30f);
                rect.anchoredPosition = new Vector2(-6f, 0f);
            }

            // Our speed as an addition under the bond bar
            s_speed = Object.Instantiate(s_seconds.gameObject, s_bond.transform, false).GetComponent<TMPro.TMP_Text>();
            s_speed.name = "Birdheim_Speed";
            var speedRect = (RectTransform)s_speed.transform;
            speedRect.anchorMin = speedRect.anchorMax = new Vector2(.5f, 0f);
            speedRect.pivot = new Vector2(.5f, 1f);
            speedRect.sizeDelta = new Vector2(BarWidth, 18f);
            speedRect.anchoredPosition = new Vector2(0f, -3f);
            s_speed.fontSize = 14f;
            s_speed.color = Color.white;
            s_speed.alignment = TMPro.TextAlignmentOptions.Center;
            s_speed.text = "";
            s_speed.gameObject.SetActive(false);

            s_heading = Marker(root, "Birdheim_Heading", 22f, .55f);
            s_aim = Marker(root, "Birdheim_Aim", 34f, .4f);

            // Under the bar, out of the way of the centre of the screen
            s_hints = Object.Instantiate(s_seconds.gameObject, root, false).GetComponent<TMPro.TMP_Text>();
            s_hints.name = "Birdheim_Hints";
            var hintsRect = (RectTransform)s_hints.transform;
            hintsRect.anchorMin = hintsRect.anchorMax = new Vector2(.5f, 0f);
            hintsRect.pivot = new Vector2(.5f, 0f);
            hintsRect.sizeDelta = new Vector2(900f, 24f);
            hintsRect.anchoredPosition = new Vector2(0f, HintsAt);
            s_hints.fontSize = 14f;
            s_hints.alignment = TMPro.TextAlignmentOptions.Center;
            s_hints.text = Hints();

            // The same readout as ~birdheim fly, for seeing it without the chat covering the middle of
            // the screen and for watching it change while the bird is still in the air
            s_readout = Object.Instantiate(s_seconds.gameObject, root, false).GetComponent<TMPro.TMP_Text>();
            s_readout.name = "Birdheim_Readout";
            var readoutRect = (RectTransform)s_readout.transform;
            readoutRect.anchorMin = readoutRect.anchorMax = new Vector2(0f, .5f);
            readoutRect.pivot = new Vector2(0f, .5f);
            readoutRect.sizeDelta = new Vector2(420f, 260f);
            readoutRect.anchoredPosition = new Vector2(24f, 40f);
            s_readout.fontSize = 17f;
            s_readout.alignment = TMPro.TextAlignmentOptions.TopLeft;
            s_readout.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            s_readout.text = "";
            s_readout.gameObject.SetActive(false);
        }

        /// <summary>
        /// Our speed in the chosen unit, a plain number under the bond bar. Perched it reads zero.
        /// </summary>
        static void UpdateSpeed(bool perched)
        {
            var bird = Companion.Local;
            bool shown = Settings.Speedometer.Value && bird != null;
            if (s_speed.gameObject.activeSelf != shown)
            {
                s_speed.gameObject.SetActive(shown);
                ((RectTransform)s_hints.transform).anchoredPosition = new Vector2(0f, shown ? HintsUnderSpeed : HintsAt);
            }
            if (!shown) return;

            int unit = System.Array.IndexOf(SpeedUnits, Settings.SpeedUnit.Value);
            if (unit < 0) unit = 0;
            float speed = perched ? 0f : bird.Flight.Speed * s_perMetrePerSecond[unit];
            s_speed.text = $"{Mathf.RoundToInt(speed)} {Loc.L(s_unitKeys[unit])}";
        }

        static void UpdateReadout(bool flying)
        {
            string Flag(bool on, string name) => on ? $"<color=#ffcc55>{name}</color>" : $"<color=#666666>{name}</color>";
            var bird = Companion.Local;
            bool shown = flying && Settings.DebugReadout.Value && bird != null;
            if (s_readout.gameObject.activeSelf != shown) s_readout.gameObject.SetActive(shown);
            if (!shown) return;

            var flight = bird.Flight;
            Vector3 v = flight.Velocity;
            float flat = new Vector2(v.x, v.z).magnitude;
            float climb = v.magnitude > .5f ? Mathf.Asin(Mathf.Clamp(v.y / v.magnitude, -1f, 1f)) * Mathf.Rad2Deg : 0f;
            s_readout.text =
                $"<color=#ffcc55>{flight.Speed:F1}</color> m/s  ({flight.Speed * 3.6f:F0} km/h)\n" +
                $"flat {flat:F1}   climb {v.y:+0.0;-0.0} m/s  ({climb:+0;-0} deg)\n" +
                $"height {Companion.HeightAboveGround(bird.Body):F1} m   clear {Companion.Clearance(bird.Body):F1} m\n" +
                $"to body {Vector3.Distance(bird.Body, BirdFlight.Origin):F0} m of {BirdFlight.Range:F0} m   unknown {BirdFlight.IntoUnknown:F0} of {BirdFlight.UnknownReach:F0} m\n" +
                $"aoa {flight.AngleOfAttack * Mathf.Rad2Deg:F1} deg   lift {flight.Lift / 9.81f:F2} g\n" +
                $"thrust {flight.ThrustNow:F2}   drag {flight.DragNow:F2} m/s2\n" +
                $"strength {Bond.Strength:F1} s   -{BirdFlight.Effort:F2}/s\n" +
                $"{Flag(flight.Stalled, "stall")}  {Flag(bird.State == Companion.Mode.ControlledPerched, "sitting")}  {Flag(flight.StrongBeat || flight.Pushing, "beat")}";
        }

        /// <summary>The name of the key a button is bound to, however the player has it bound.</summary>
        internal static string KeyName(string button)
        {
            if (ZInput.instance == null) return button;
            return Localization.instance.Localize(ZInput.instance.GetBoundKeyString(button, false));
        }

        static string Hints(bool perched = false)
        {
            // Named after how they are bound now, so a player who moved things around reads their
            // own keys here and not two made-up ones the rest of the HUD already contradicts
            string Key(string button) => KeyName(button);
            string Hint(string key, string what) => $"[<color=yellow><b>{key}</b></color>] {what}";
            if (perched) return string.Join("     ",
                Hint(Key("Forward"),                 Loc.L("flighthud.take_off")),
                Hint(Key("Run") + " + " + Key("Forward"), Loc.L("flighthud.hop")),
                Hint(Key("Attack"),                  Loc.L("flighthud.call")),
                Hint(Settings.FlyKey.Value.ToString(),  Loc.L("flighthud.return")),
                Hint(Settings.LeaveKey.Value.ToString(), Loc.L("flighthud.leave_it_here")));
            var lines = new System.Collections.Generic.List<string> {
                Hint(Key("Forward"),  Loc.L("flighthud.flap")),
                Hint(Key("Backward"), Loc.L("flighthud.brake")),
                Hint(Key("Run"),      Loc.L("flighthud.dive"))
            };
            lines.Add(Hint(Key("Block"), Loc.L("flighthud.look_around")));
            lines.Add(Hint(Settings.KeyText(Settings.PingKey.Value), Loc.L("flighthud.ping")));
            lines.Add(Hint(Key("Attack"), Loc.L("flighthud.call")));
            lines.Add(Hint(Settings.FlyKey.Value.ToString(), Loc.L("flighthud.return")));
            lines.Add(Hint(Settings.LeaveKey.Value.ToString(), Loc.L("flighthud.leave_it_here")));
            return string.Join("     ", lines);
        }

        /// <summary>
        /// Where you are heading and what your eyes are on. Heading where the bird is actually moving
        /// rather than where it is looking, and gone when the HUD is hidden or the bird is not being flown.
        /// </summary>
        public static void PlaceMarkers(Camera camera, Companion bird, float shown, Vector3 from, float ahead)
        {
            if (s_heading == null || camera == null) return;
            bool quiet = BirdFlight.Active && shown > .99f && bird.State == Companion.Mode.Controlled
                && Hud.instance != null && Hud.instance.IsVisible();

            Vector3 course = bird.Flight.Course;
            Vector3 heading = course.sqrMagnitude > 1f ? course.normalized : bird.transform.forward;
            Place(s_heading, camera, from + heading * ahead, quiet);
            Place(s_aim, camera, from + BirdFlight.AimRotation() * Vector3.forward * ahead,
                quiet && (BirdFlight.FreeLook || BirdFlight.EyesFollow));
        }

        static void Place(RawImage marker, Camera camera, Vector3 world, bool show)
        {
            Vector3 screen = camera.WorldToScreenPoint(world);
            show = show && screen.z > 0f;
            if (marker.gameObject.activeSelf != show) marker.gameObject.SetActive(show);
            if (!show) return;

            // Measured against the HUD and placed back inside it, so the markers land where the eyes
            // are rather than where they would be if the screen were at scale one
            var root = (RectTransform)marker.transform.parent;
            var canvas = marker.canvas;
            Camera ui = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screen, ui, out Vector2 spot))
                ((RectTransform)marker.transform).anchoredPosition = spot;
        }

        static RawImage Marker(Transform root, string name, float size, float alpha)
        {
            var image = new GameObject(name, typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            image.transform.SetParent(root, false);
            var rect = (RectTransform)image.transform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.sizeDelta = new Vector2(size, size);
            image.texture = RingTexture();
            image.color = new Color(1f, 1f, 1f, alpha);
            image.raycastTarget = false;
            image.gameObject.SetActive(false);
            return image;
        }

        /// <summary>A hollow circle, made rather than loaded so it stays ours and stays a circle.</summary>
        static Texture2D RingTexture()
        {
            if (s_ringTexture != null) return s_ringTexture;
            const int n = 64;
            s_ringTexture = new Texture2D(n, n, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Clamp, name = "Birdheim_Ring"
            };
            var pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float r = new Vector2(x + .5f - n * .5f, y + .5f - n * .5f).magnitude / (n * .5f);
                    float ring = Mathf.Clamp01(1f - Mathf.Abs(r - .82f) / .09f);
                    pixels[y * n + x] = new Color32(255, 255, 255, (byte)(ring * 255f));
                }
            s_ringTexture.SetPixels32(pixels);
            s_ringTexture.Apply();
            return s_ringTexture;
        }

        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Dark towards the edges and clear in the middle, stretched over the whole screen so the
        /// edges fall off quickly and the centre stays readable. Made rather than loaded so nobody's
        /// mod folder has to carry a Birdheim_Vignette.png for the pilot to see.
        /// </summary>
        static Texture2D VignetteTexture()
        {
            if (s_vignetteTexture != null) return s_vignetteTexture;
            const int n = 128;
            s_vignetteTexture = new Texture2D(n, n, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Clamp, name = "Birdheim_Vignette"
            };
            var pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Distance from the centre, where 1 is the middle of an edge
                    float dx = (x + .5f) / n * 2f - 1f, dy = (y + .5f) / n * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Clear out to four tenths of the way, fully present from the edges on
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.4f, 1f, d));
                    pixels[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            s_vignetteTexture.SetPixels32(pixels);
            s_vignetteTexture.Apply();
            return s_vignetteTexture;
        }

        internal static string Describe() => s_vignette == null ? "no vignette"
            : $"vignette active={s_vignette.gameObject.activeInHierarchy} color={s_vignette.color} " +
              $"uv={s_vignette.uvRect} tex={s_vignette.texture?.name} sibling={s_vignette.transform.GetSiblingIndex()} " +
              $"parent={s_vignette.transform.parent?.name} strain={BirdFlight.Strain:F2} " +
              $"rect={((RectTransform)s_vignette.transform).rect}";

        public static void Remove()
        {
            if (s_bond != null) Object.Destroy(s_bond);
            if (s_vignette != null) Object.Destroy(s_vignette.gameObject);
            if (s_hints != null) Object.Destroy(s_hints.gameObject);
            if (s_readout != null) Object.Destroy(s_readout.gameObject);
            s_hintsFor = null;
            if (s_blink != null) Object.Destroy(s_blink.gameObject);
            if (s_heading != null) Object.Destroy(s_heading.gameObject);
            if (s_aim != null) Object.Destroy(s_aim.gameObject);
            if (s_ringTexture != null) Object.Destroy(s_ringTexture);
            s_aim = s_heading = null; s_ringTexture = null; s_blink = null;
            if (s_vignetteTexture != null) Object.Destroy(s_vignetteTexture);
            s_bond = null; s_vignette = null; s_hints = null; s_speed = null; s_vignetteTexture = null;
            s_show = 0f;
        }
    }
}
