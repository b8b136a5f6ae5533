/*
 * Draws a five-slot wanted-star row at the top right of the screen, an optional badge under it
 * listing lockdown and the traces police hold, and a progress marker anchored in the world during
 * camera scans. Render is the per-frame entry point. It works out the star count, the red or white
 * variant and the blink from the native wanted level, the heat state and the investigation. It
 * then hands the drawing to either the custom-sprite renderer or the native-sprite fallback. The
 * custom sprites are built once, from PNG files that GDI+ generates in the temp folder, and any
 * failure there switches the session to the fallback for good. Trace labels are rebuilt into one
 * reused list each frame before the badge is sized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using GTAVI_DynamicDispatch.Config;
using GTAVI_DynamicDispatch.Detection;
using GTAVI_DynamicDispatch.Dispatch;
using GTAVI_DynamicDispatch.Models;

namespace GTAVI_DynamicDispatch.UI
{
    /// <summary>
    /// Sprite and texture state lives on the instance, so reusing one instance across frames means
    /// the star images are built only once.
    /// </summary>
    public sealed class WantedStarsHud
    {
        /// <summary>
        /// Texture dictionary that the fallback renderer requests and polls each frame before
        /// drawing StarSpriteName from it.
        /// </summary>
        private const string DictCommonMenu = "commonmenu";

        /// <summary>Sprite drawn by the native fallback renderer.</summary>
        private const string StarSpriteName = "shop_new_star";

        private readonly ModConfig _config;
        /// <summary>
        /// Set before the build is attempted, so a build that throws is not retried every frame.
        /// </summary>
        private bool _texturesInitialized;
        /// <summary>
        /// Becomes true only after all three sprites are constructed without an exception.
        /// </summary>
        private bool _useCustomSprites;

        /// <summary>
        /// These stay null if initialization threw; the custom renderer skips a null sprite instead
        /// of drawing it.
        /// </summary>
        private CustomSprite _redStarSprite;
        private CustomSprite _outlinedStarSprite;
        private CustomSprite _emptyStarSprite;

        /// <summary>
        /// Reused each frame to avoid allocation; the capacity of 5 matches the five evidence flags
        /// that CollectTraceLabels checks.
        /// </summary>
        private readonly List<string> _traceLabels = new List<string>(5);

        public WantedStarsHud(ModConfig config)
        {
            _config = config;
        }

        public void Render(
            HeatManager heatManager,
            InvestigationManager investigation,
            SurveillanceManager surveillance,
            bool copHasRecentLos)
        {
            // The scan marker is drawn before the custom-star checks, so it still shows when
            // custom stars are off or the player is not wanted.
            if (surveillance != null && surveillance.IsScanning && _config.ShowCctvScanIndicator)
            {
                RenderSurveillanceScan(surveillance);
            }

            if (!_config.UseCustomWantedStars)
            {
                return;
            }

            // In trainer compatibility mode, a maximum wanted level of zero or below means wanted
            // levels are disabled, so no stars are drawn.
            if (_config.TrainerCompatibility &&
                Function.Call<int>(Hash.GET_MAX_WANTED_LEVEL) <= 0)
            {
                return;
            }

            int nativeStars = Game.Player.WantedLevel;
            bool heatActive = heatManager != null && heatManager.State.IsActive;
            bool investigationActive = investigation != null && investigation.IsActive;

            // Nothing to show unless at least one source is active.
            if (nativeStars <= 0 && !heatActive && !investigationActive)
            {
                return;
            }

            Function.Call(Hash.SET_SCRIPT_GFX_DRAW_ORDER, (InputArgument)1);
            EnsureStarSpritesInitialized();

            // Native stars take precedence; heat and investigation values are used only when the
            // native level is zero. Example: native 0, heat 2, reported severity 3 gives 3.
            int activeStars = nativeStars;
            if (nativeStars <= 0)
            {
                if (heatActive && heatManager.State.HeatStars > activeStars)
                {
                    activeStars = heatManager.State.HeatStars;
                }

                if (investigationActive && investigation.ReportedSeverity > activeStars)
                {
                    activeStars = investigation.ReportedSeverity;
                }
            }

            // Clamped to the range 1..5, so an active heat or investigation that reports 0 still
            // shows one star, and values above 5 cannot address slots that do not exist.
            if (activeStars < 1)
            {
                activeStars = 1;
            }

            if (activeStars > 5)
            {
                activeStars = 5;
            }

            bool copsNearby = heatActive && heatManager.State.CopsNearbyOrSurrounding;
            bool hasMatchingTrace = heatActive &&
                                    heatManager.State.ActiveMatchingTraces !=
                                    PoliceEvidenceFlags.None;
            bool publicContact = heatActive &&
                                 (heatManager.State.PlayerExposedInPublic || copsNearby);

            // Native wanted stars own the colour when active: white without line of sight, red with it.
            // Dynamic Dispatch heat only drives the red look while stars are off.
            bool useRedVariant;
            bool blinkOff;
            // During a native chase the stars are red if a cop has recent line of sight or cops
            // are nearby; otherwise they are white and blinking.
            if (nativeStars > 0)
            {
                bool white = !copHasRecentLos && !copsNearby;
                useRedVariant = !white;
                blinkOff = white;
            }
            else
            {
                // Without native stars, red needs nearby cops, or a matching trace together with
                // public exposure; an active investigation makes the stars blink.
                useRedVariant = copsNearby || (hasMatchingTrace && publicContact);
                blinkOff = investigationActive;
            }

            // Toggles every 500 ms. Example: GameTime 1700 gives 1700/500 = 3, which is odd, so
            // the filled stars draw as empty in that window and flash on a one-second cycle.
            bool blinkOn = blinkOff && ((Game.GameTime / 500) % 2 == 1);

            // Turns the safe-zone size into a margin per side. Example: a size of 0.9 gives (1 -
            // 0.9) * 0.5 = 0.05.
            float safeMargin = (1.0f - Function.Call<float>(Hash.GET_SAFE_ZONE_SIZE)) * 0.5f;

            if (_useCustomSprites)
            {
                RenderHighResCustomStars(activeStars, useRedVariant, blinkOn, 250, safeMargin);
            }
            else
            {
                // The fallback takes normalized screen coordinates directly, the same right edge
                // and top that the custom renderer derives internally.
                RenderFallbackNativeStars(activeStars, useRedVariant, blinkOn, 250,
                    1.0f - safeMargin - 0.01f, safeMargin + 0.052f);
            }

            // The badge lists evidence only while heat is active, and it appears only if there is
            // a lockdown or at least one trace.
            if (_config.ShowEvidenceTraceList && heatActive)
            {
                bool lockdown = heatManager.State.IsMapWideLockdown;
                CollectTraceLabels(heatManager.State.ActiveMatchingTraces);

                if (lockdown || _traceLabels.Count > 0)
                {
                    // Uses the same height factor as the custom renderer, so starY places the
                    // badge just below the star row.
                    float starScale = _config.WantedStarScale * 0.52f;
                    float rightEdgeX = 1.0f - safeMargin - 0.01f;
                    float topY = safeMargin + 0.052f;
                    float starY = topY + starScale * 0.68f;
                    float labelScale = _config.TraceListTextScale;
                    float subScale = labelScale * 0.82f;
                    float header2Scale = labelScale * 1.05f;
                    float lineH2 = labelScale * 0.078f;
                    float lineSub = labelScale * 0.062f;
                    float lineH = labelScale * 0.072f;

                    // Box height is the sum of the lines actually drawn. Example: labelScale 0.46
                    // with lockdown and two traces gives 0.03588 + 0.02852 + 2 * 0.03312 =
                    // 0.13064.
                    float totalH = 0f;
                    if (lockdown)
                    {
                        totalH += lineH2;
                    }

                    if (_traceLabels.Count > 0)
                    {
                        totalH += lineSub + _traceLabels.Count * lineH;
                    }

                    // The width scales relative to a label scale of 0.46, where it is exactly
                    // 0.095.
                    float boxW = 0.095f * (labelScale / 0.46f);
                    float boxH = totalH + 0.012f;
                    float badgeCenterX = rightEdgeX - boxW * 0.5f + 0.004f;
                    // The box is centred on the text block, which starts at starY and spans
                    // totalH.
                    float badgeCenterY = starY + totalH * 0.5f + 0.002f;
                    Function.Call(Hash.DRAW_RECT, badgeCenterX, badgeCenterY, boxW, boxH, 10, 12, 16, 145);

                    float textY = starY;
                    if (lockdown)
                    {
                        DrawRightAlignedText("LOCKDOWN", rightEdgeX, textY, header2Scale, 250, 65, 65);
                        textY += lineH2;
                    }

                    if (_traceLabels.Count > 0)
                    {
                        DrawRightAlignedText("TRACES", rightEdgeX, textY, subScale, 245, 225, 145, 245);
                        textY += lineSub;
                        // Trace text takes the star variant's colour, red or near-white.
                        int nr = useRedVariant ? 250 : 242;
                        int ng = useRedVariant ? 75 : 245;
                        int nb = useRedVariant ? 75 : 250;
                        for (int i = 0; i < _traceLabels.Count; i++)
                        {
                            DrawRightAlignedText(_traceLabels[i], rightEdgeX, textY, labelScale, nr, ng, nb);
                            textY += lineH;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works in scaled pixel space, 720 high and Screen.ScaledWidth wide, and converts the
        /// normalized margin into pixels.
        /// </summary>
        private void RenderHighResCustomStars(int activeStars, bool useRedVariant, bool blinkOff, int starAlpha,
            float safeMargin)
        {
            const float modernHeight = 720.0f;

            float modernWidth = Screen.ScaledWidth;
            // A width below 640 is treated as unusable and replaced with 1280.
            if (modernWidth < 640.0f)
            {
                modernWidth = 1280.0f;
            }

            // Example: width 1280 and margin 0.05 give a right edge of 1280 * 0.94 = 1203.2 px.
            float rightEdgeX = modernWidth * (1.0f - safeMargin - 0.01f);
            float topY = modernHeight * (safeMargin + 0.052f);
            float starScale = _config.WantedStarScale;
            // Example: a WantedStarScale of 0.05 gives 720 * 0.026 = 18.72 px stars with 19.84 px
            // between centres.
            float starSizePx = modernHeight * (starScale * 0.52f);
            float spacingPx = starSizePx * 1.06f;

            // Clamps the caller's alpha to the valid colour range 0..255.
            int alpha = starAlpha < 0 ? 0 : (starAlpha > 255 ? 255 : starAlpha);
            SizeF starSize = new SizeF(starSizePx, starSizePx);
            Color solidWhite = Color.FromArgb(alpha, 255, 255, 255);
            Color ghostWhite = Color.FromArgb(200, 255, 255, 255);

            for (int i = 0; i < 5; i++)
            {
                // Slot 0 is the rightmost, so filled stars fill from the right edge leftward.
                float starCenterX = rightEdgeX - (i * spacingPx) - (starSizePx * 0.5f);
                bool isFilled = i < activeStars && !blinkOff;
                CustomSprite sprite = !isFilled
                    ? _emptyStarSprite
                    : (useRedVariant ? _redStarSprite : _outlinedStarSprite);
                if (sprite == null)
                {
                    continue;
                }

                sprite.Position = new PointF(starCenterX, topY);
                sprite.Size = starSize;
                // Empty and blinking slots get a fixed translucent tint that ignores starAlpha.
                sprite.Color = isFilled ? solidWhite : ghostWhite;
                sprite.ScaledDraw();
            }
        }

        /// <summary>
        /// Fallback that draws the game's own star sprite, or plain rectangles until its texture
        /// dictionary has loaded.
        /// </summary>
        private void RenderFallbackNativeStars(
            int activeStars,
            bool useRedVariant,
            bool blinkOff,
            int starAlpha,
            float rightEdgeX,
            float topY)
        {
            // The request is repeated each frame until the dictionary reports loaded; early frames
            // draw rectangles instead.
            if (!Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, DictCommonMenu))
            {
                Function.Call(Hash.REQUEST_STREAMED_TEXTURE_DICT, DictCommonMenu, false);
            }

            float aspectRatio = Screen.AspectRatio;
            // Guards against an unusable aspect ratio by assuming 16:9.
            if (aspectRatio < 0.5f)
            {
                aspectRatio = 16.0f / 9.0f;
            }

            float starScale = _config.WantedStarScale;
            // Dividing by the aspect ratio makes the normalized width match the normalized height
            // on screen; the centres are half a star width apart.
            float starWidth = starScale / aspectRatio;
            float starHeight = starWidth;
            float spacing = starWidth * 0.5f;
            // Read once per frame after the request, so every slot in a frame takes the same path.
            bool texturesLoaded = Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, DictCommonMenu);

            for (int i = 0; i < 5; i++)
            {
                float starCenterX = rightEdgeX - (i * spacing) - (starWidth * 0.5f);
                bool isFilled = i < activeStars && !blinkOff;

                // Placeholder mode: only filled slots draw a rectangle, and empty slots draw
                // nothing.
                if (!texturesLoaded)
                {
                    if (isFilled)
                    {
                        int r = useRedVariant ? 235 : 240;
                        int g = useRedVariant ? 45 : 242;
                        int b = useRedVariant ? 45 : 246;
                        Function.Call(Hash.DRAW_RECT, starCenterX, topY, starHeight * 0.4f,
                            starScale * 0.4f, r, g, b, starAlpha);
                    }

                    continue;
                }

                if (!isFilled)
                {
                    // Empty placeholder: dark grey star so uncompleted stars stay visible without noise.
                    Function.Call(Hash.DRAW_SPRITE, DictCommonMenu, StarSpriteName,
                        starCenterX, topY, starWidth, starScale, 0f,
                        15, 17, 22, 110);
                    continue;
                }

                // A larger dark star drawn first, then the red star over it, leaves a dark rim
                // around the red.
                if (useRedVariant)
                {
                    Function.Call(Hash.DRAW_SPRITE, DictCommonMenu, StarSpriteName,
                        starCenterX, topY, starHeight * 1.18f, starScale * 1.18f, 0f,
                        12, 12, 15, starAlpha);
                    Function.Call(Hash.DRAW_SPRITE, DictCommonMenu, StarSpriteName,
                        starCenterX, topY, starHeight, starScale, 0f,
                        235, 45, 45, starAlpha);
                    continue;
                }

                // A larger light star with a smaller dark star on top leaves a light outlined star
                // with a dark centre.
                Function.Call(Hash.DRAW_SPRITE, DictCommonMenu, StarSpriteName,
                    starCenterX, topY, starHeight * 1.18f, starScale * 1.18f, 0f,
                    238, 242, 248, starAlpha);
                Function.Call(Hash.DRAW_SPRITE, DictCommonMenu, StarSpriteName,
                    starCenterX, topY, starHeight * 0.68f, starScale * 0.68f, 0f,
                    18, 20, 26, 235);
            }
        }

        /// <summary>
        /// Runs its body once per instance, on the first frame that draws stars.
        /// </summary>
        private void EnsureStarSpritesInitialized()
        {
            if (_texturesInitialized)
            {
                return;
            }

            _texturesInitialized = true;

            try
            {
                // The files persist across sessions in the temp folder, so later sessions reuse
                // them instead of redrawing.
                string tempFolder = Path.Combine(Path.GetTempPath(), "GTAVI_DynamicDispatch");
                Directory.CreateDirectory(tempFolder);

                string redPath = Path.Combine(tempFolder, "star_red_v3.png");
                string outlinedPath = Path.Combine(tempFolder, "star_outlined_v3.png");
                string emptyPath = Path.Combine(tempFolder, "star_empty_v3.png");

                EnsureStarPng(redPath, false, false);
                EnsureStarPng(outlinedPath, true, false);
                EnsureStarPng(emptyPath, false, true);

                SizeF spriteSize = new SizeF(32.0f, 32.0f);
                PointF origin = PointF.Empty;
                // The 32 px size is only initial; the renderer sets Position and Size before every
                // draw.
                _redStarSprite = new CustomSprite(redPath, spriteSize, origin, Color.White, 0.0f, true);
                _outlinedStarSprite = new CustomSprite(outlinedPath, spriteSize, origin, Color.White, 0.0f, true);
                _emptyStarSprite = new CustomSprite(emptyPath, spriteSize, origin, Color.White, 0.0f, true);
                _useCustomSprites = true;
            }
            catch
            {
                // Any exception from the file work, GDI+ or sprite construction leaves custom
                // sprites off for the session, because the init flag is already set.
                _useCustomSprites = false;
            }
        }

        /// <summary>
        /// Keeps an existing file larger than 256 bytes; a missing or smaller file is regenerated.
        /// When both flags are true, isEmpty wins.
        /// </summary>
        private static void EnsureStarPng(string path, bool isOutlined, bool isEmpty)
        {
            if (File.Exists(path) && new FileInfo(path).Length > 256)
            {
                return;
            }

            const float cx = 128.0f;
            const float cy = 128.0f;
            const float outerR = 108.0f;
            const float innerR = 44.0f;
            // On a 256 px canvas centred at 128, the outer radius of 108 leaves a 20 px margin,
            // which is more than half the widest 24 px pen.
            PointF[] star = BuildStarPolygon(cx, cy, outerR, innerR);

            using (Bitmap bmp = new Bitmap(256, 256, PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(bmp))
            using (GraphicsPath starPath = new GraphicsPath())
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;

                starPath.AddPolygon(star);

                // Each style strokes the outline before filling, so the fill covers the inner half
                // of the stroke and only the outer half shows.
                if (isEmpty)
                {
                    // Empty: dark translucent fill with a thin dark outline so the slot stays visible.
                    using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(135, 18, 20, 26)))
                    using (Pen dimPen = new Pen(Color.FromArgb(175, 8, 10, 14), 10f))
                    {
                        dimPen.LineJoin = LineJoin.Round;
                        g.DrawPath(dimPen, starPath);
                        g.FillPath(fillBrush, starPath);
                    }
                }
                else if (isOutlined)
                {
                    using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(180, 18, 20, 26)))
                    using (Pen heavyOutline = new Pen(Color.FromArgb(245, 10, 12, 16), 24f))
                    using (Pen thinCore = new Pen(Color.FromArgb(255, 242, 245, 250), 14f))
                    {
                        heavyOutline.LineJoin = LineJoin.Round;
                        thinCore.LineJoin = LineJoin.Round;
                        // The dark 24 px stroke shows 12 px outside the edge; the light 14 px
                        // stroke drawn last covers 7 px of that, leaving a 5 px dark rim beyond
                        // the light line.
                        g.DrawPath(heavyOutline, starPath);
                        g.FillPath(fillBrush, starPath);
                        g.DrawPath(thinCore, starPath);
                    }
                }
                else
                {
                    using (SolidBrush redFill = new SolidBrush(Color.FromArgb(255, 235, 45, 45)))
                    using (Pen blackOutline = new Pen(Color.FromArgb(250, 12, 12, 16), 16f))
                    {
                        blackOutline.LineJoin = LineJoin.Round;
                        g.DrawPath(blackOutline, starPath);
                        g.FillPath(redFill, starPath);
                    }
                }

                // Saves under the given name, which is how EnsureStarSpritesInitialized finds the
                // file on later runs.
                bmp.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Ten points alternate between the outer and inner radius every 36 degrees, starting at
        /// -90 degrees. Example: i = 0 gives (128, 128 - 108) = (128, 20), the top tip in y-down
        /// image space.
        /// </summary>
        private static PointF[] BuildStarPolygon(float cx, float cy, float outerRadius, float innerRadius)
        {
            PointF[] points = new PointF[10];
            double angle = -(Math.PI / 2.0);
            double step = Math.PI / 5.0;

            for (int i = 0; i < 10; i++)
            {
                float radius = (i % 2 == 0) ? outerRadius : innerRadius;
                points[i] = new PointF(
                    cx + (float)(Math.Cos(angle) * radius),
                    cy + (float)(Math.Sin(angle) * radius));
                angle += step;
            }

            return points;
        }

        /// <summary>
        /// Rebuilds the list from the flags in a fixed order, so labels keep stable positions from
        /// frame to frame.
        /// </summary>
        private void CollectTraceLabels(PoliceEvidenceFlags flags)
        {
            _traceLabels.Clear();
            if ((flags & PoliceEvidenceFlags.Face) != 0)
            {
                _traceLabels.Add("FACE");
            }

            if ((flags & PoliceEvidenceFlags.Haircut) != 0)
            {
                _traceLabels.Add("HAIRCUT");
            }

            if ((flags & PoliceEvidenceFlags.Outfit) != 0)
            {
                _traceLabels.Add("OUTFIT");
            }

            if ((flags & PoliceEvidenceFlags.Mask) != 0)
            {
                _traceLabels.Add("MASK");
            }

            if ((flags & PoliceEvidenceFlags.Vehicle) != 0)
            {
                _traceLabels.Add("VEHICLE");
            }
        }

        /// <summary>
        /// With right justification, the text ends at the wrap's right bound, so rightEdgeX serves
        /// as both the wrap limit and the anchor.
        /// </summary>
        private static void DrawRightAlignedText(string text, float rightEdgeX, float y,
            float scale, int r, int g, int b, int a = 255)
        {
            Function.Call(Hash.SET_TEXT_FONT, 4);
            Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
            Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, a);
            Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, true);
            Function.Call(Hash.SET_TEXT_WRAP, 0.0f, rightEdgeX);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.SET_TEXT_DROPSHADOW, 1, 0, 0, 0, 220);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, rightEdgeX, y);
        }

        /// <summary>
        /// SET_DRAW_ORIGIN anchors the following 2D draws to a world point, so the coordinates
        /// below are offsets from it. The finally block clears the origin even if a call throws, so
        /// later HUD draws are not shifted.
        /// </summary>
        private static void RenderSurveillanceScan(SurveillanceManager surveillance)
        {
            // Lifts the anchor 0.45 units above the scan position.
            Vector3 pos = surveillance.ActiveScanPosition + new Vector3(0f, 0f, 0.45f);
            float progress = surveillance.ScanProgressNormalized;
            bool alpr = surveillance.IsActiveScanAlpr;

            string label = alpr ? "ALPR PLATE SCAN" : "CCTV RECORDING";
            int red = alpr ? 245 : 240;
            int green = alpr ? 150 : 65;
            int blue = alpr ? 40 : 65;

            Function.Call(Hash.SET_DRAW_ORIGIN, pos.X, pos.Y, pos.Z, 0);
            try
            {
                Function.Call(Hash.SET_TEXT_FONT, 4);
                Function.Call(Hash.SET_TEXT_SCALE, 0.28f, 0.28f);
                Function.Call(Hash.SET_TEXT_COLOUR, red, green, blue, 240);
                Function.Call(Hash.SET_TEXT_CENTRE, true);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                Function.Call(Hash.SET_TEXT_DROPSHADOW, 1, 0, 0, 0, 200);
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, label);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, 0f, -0.014f);

                float barW = 0.048f;
                float barH = 0.0055f;
                float centerX = 0f;
                float centerY = 0.010f;

                Function.Call(Hash.DRAW_RECT, centerX, centerY, barW + 0.003f, barH + 0.003f,
                    10, 12, 16, 200);
                Function.Call(Hash.DRAW_RECT, centerX, centerY, barW, barH,
                    38, 42, 48, 220);

                // Below 1% progress only the empty track is drawn.
                if (progress > 0.01f)
                {
                    float fillW = barW * progress;
                    // Shifts the fill's centre left so its left edge matches the track's. Example:
                    // progress 0.5 gives a fillW of 0.024 centred at -0.012, spanning -0.024 to 0.
                    float leftEdgeX = centerX - (barW - fillW) * 0.5f;
                    Function.Call(Hash.DRAW_RECT, leftEdgeX, centerY, fillW, barH,
                        red, green, blue, 245);
                }
            }
            finally
            {
                Function.Call(Hash.CLEAR_DRAW_ORIGIN);
            }
        }
    }
}
