/*
 * Draws the on-screen cue for a bystander who is phoning the police, using the call state from a
 * WitnessCallStateMachine. Render reads the machine's state, progress and intimidation values and
 * keeps one map blip tied to the witness's ped handle. Then, if the world icon is enabled, it
 * draws a tinted label and progress bar anchored above the witness's head. The blip is the only
 * state kept between calls. It is removed when no live witness exists or blips are disabled, and
 * Cleanup removes it on demand.
 */
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using GTAVI_DynamicDispatch.Config;
using GTAVI_DynamicDispatch.Dispatch;

namespace GTAVI_DynamicDispatch.UI
{
    /// <summary>
    /// World-space and map HUD helpers for a civilian 911 call (script-hook, no external scaleform deps).
    /// </summary>
    public sealed class WitnessHudRenderer
    {
        private readonly ModConfig _config;
        /// <summary>
        /// The single map blip for the current witness, or null when none is shown.
        /// </summary>
        private Blip _witnessBlip;
        /// <summary>
        /// Handle of the ped the blip was made for, compared on each render so that a different
        /// witness gets a new blip; 0 means no blip.
        /// </summary>
        private int _witnessBlipPedHandle;

        public WitnessHudRenderer(ModConfig config)
        {
            _config = config;
        }

        public void Render(WitnessCallStateMachine callMachine)
        {
            // An inactive call or a missing or dead witness clears the blip, so no stale marker
            // stays on the map.
            if (callMachine == null || !callMachine.IsActive || callMachine.ActiveWitness == null || !callMachine.ActiveWitness.Exists())
            {
                RemoveWitnessBlip();
                return;
            }

            Ped witness = callMachine.ActiveWitness;
            // The blip is updated before the world-icon check, so it still follows ShowWitnessBlip
            // when ShowWorldIcon is off.
            UpdateWitnessBlip(witness, callMachine);

            if (!_config.ShowWorldIcon)
            {
                return;
            }

            Vector3 anchor = GetHeadAnchorPosition(witness);
            float hudProgress = callMachine.CallProgressNormalized;
            float intimidateHud = callMachine.IntimidateProgress;
            bool reactingPausedVisual = callMachine.State == WitnessCallState.Reacting;
            // Near completion means two seconds or less of call time left in any state except
            // Reacting; the blip colour uses a stricter test that also requires Dialing.
            bool nearCompletionVisual = !reactingPausedVisual && (callMachine.CallDurationSeconds - callMachine.CallElapsedSeconds) <= 2.0f;

            // Scale context HUD with distance from player so the label stays readable.
            float distanceScale = 1.0f;
            Ped player = Game.Player.Character;
            if (player != null && player.Exists())
            {
                float distToWitness = player.Position.DistanceTo(anchor);
                // Shrinks the label with distance: at 10 m the scale is 1.18 - 0.12 = 1.06, at 50
                // m the raw 0.58 clamps to 0.65, and right beside the witness 1.18 clamps to 1.15.
                distanceScale = ClampFloat(1.18f - (distToWitness * 0.012f), 0.65f, 1.15f);
            }

            int tintR;
            int tintG;
            int tintB;
            string witnessLabel;

            // Tint and label go by priority: intimidation above 0.05 wins over near completion,
            // which wins over Reacting, and normal dialing comes last.
            if (intimidateHud > 0.05f)
            {
                tintR = 65;
                tintG = 195;
                tintB = 255;
                witnessLabel = "STOPPING";
            }
            else if (nearCompletionVisual)
            {
                tintR = 240;
                tintG = 60;
                tintB = 60;
                witnessLabel = "! 911 !";
            }
            else if (reactingPausedVisual)
            {
                tintR = 250;
                tintG = 210;
                tintB = 60;
                witnessLabel = "!";
            }
            else
            {
                // During normal dialing the tint changes once call progress passes halfway.
                if (hudProgress > 0.5f)
                {
                    tintR = 250;
                    tintG = 145;
                    tintB = 40;
                }
                else
                {
                    tintR = 250;
                    tintG = 205;
                    tintB = 55;
                }

                // GameTime / 450 steps every 450 ms, so the dot count cycles 1, 2, 3 over 1350 ms
                // and animates the label.
                int dots = ((Game.GameTime / 450) % 3) + 1;
                switch (dots)
                {
                    case 2:
                        {
                            witnessLabel = "911..";

                            break;
                        }
                    case 1:
                        {
                            witnessLabel = "911.";

                            break;
                        }
                    default:
                        {
                            witnessLabel = "911...";

                            break;
                        }
                }
            }

            // Projects the world anchor as the draw origin, so the text and rects below are placed
            // by small screen offsets around the head; these native draws last only for the frame
            // they are issued in.
            Function.Call(Hash.SET_DRAW_ORIGIN, anchor.X, anchor.Y, anchor.Z, 0);
            try
            {
                float scaleBase = 0.34f * distanceScale;

                Function.Call(Hash.SET_TEXT_FONT, 4);
                Function.Call(Hash.SET_TEXT_SCALE, scaleBase, scaleBase);
                Function.Call(Hash.SET_TEXT_COLOUR, tintR, tintG, tintB, 245);
                Function.Call(Hash.SET_TEXT_CENTRE, true);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                Function.Call(Hash.SET_TEXT_DROPSHADOW, 1, 0, 0, 0, 200);
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, witnessLabel);
                // The label sits 0.015 (scaled) above the anchor and the bar 0.014 below it, so
                // the two do not overlap.
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, 0f, -0.015f * distanceScale);

                float barWidth = 0.044f * distanceScale;
                float barHeight = 0.006f * distanceScale;
                float borderPad = 0.002f * distanceScale;
                float barYCenter = 0.014f * distanceScale;

                // Dark border rect, padded by borderPad on every side, drawn first so the track
                // and fill land on top of it.
                Function.Call(
                    Hash.DRAW_RECT,
                    0f,
                    barYCenter,
                    barWidth + (borderPad * 2f),
                    barHeight + (borderPad * 2f),
                    10,
                    12,
                    16,
                    200);

                Function.Call(
                    Hash.DRAW_RECT,
                    0f,
                    barYCenter,
                    barWidth,
                    barHeight,
                    38,
                    42,
                    48,
                    220);

                // The fill shows intimidation progress while that is active, a fixed 0.08 sliver
                // while Reacting, and call progress otherwise.
                float fillValue = intimidateHud > 0.05f
                    ? intimidateHud
                    : reactingPausedVisual
                        ? 0.08f
                        : hudProgress;

                fillValue = ClampFloat(fillValue, 0f, 1f);

                // A fill this small is skipped instead of being drawn as a near-invisible rect.
                if (fillValue > 0.005f)
                {
                    float fillW = barWidth * fillValue;
                    // Shifts the fill centre left so its left edge lines up with the track's: at
                    // fill 0.5 and scale 1 the width is 0.022 and the centre -0.011, putting the
                    // left edge at -0.022 like the track.
                    float fillCenterX = -(barWidth - fillW) * 0.5f;

                    Function.Call(
                        Hash.DRAW_RECT,
                        fillCenterX,
                        barYCenter,
                        fillW,
                        barHeight,
                        tintR,
                        tintG,
                        tintB,
                        245);
                }
            }
            finally
            {
                // Runs even if a draw call throws, so later HUD drawing is not left offset by this
                // origin.
                Function.Call(Hash.CLEAR_DRAW_ORIGIN);
            }
        }

        public void Cleanup()
        {
            RemoveWitnessBlip();
        }

        /// <summary>
        /// Returns a point 0.45 above the head bone. If the head position lies within one unit of
        /// the world origin, or the bone lookup throws, it uses a point 1.30 above the ped's root
        /// position instead.
        /// </summary>
        private static Vector3 GetHeadAnchorPosition(Ped witness)
        {
            try
            {
                Vector3 head = witness.Bones[Bone.SkelHead].Position;

                if (head.LengthSquared() > 1f)
                {
                    return head + new Vector3(0f, 0f, 0.45f);
                }
            }
            catch
            {
                // Fall back to root + offset below.
            }

            return witness.Position + new Vector3(0f, 0f, 1.30f);
        }

        private void UpdateWitnessBlip(Ped witness, WitnessCallStateMachine callMachine)
        {
            if (!_config.ShowWitnessBlip)
            {
                RemoveWitnessBlip();
                return;
            }

            // Recreates the blip when none exists, when the game has removed it, or when the
            // active witness is a different ped.
            if (_witnessBlip == null || !_witnessBlip.Exists() || _witnessBlipPedHandle != witness.Handle)
            {
                RemoveWitnessBlip();

                _witnessBlip = witness.AddBlip();
                _witnessBlipPedHandle = witness.Handle;

                if (_witnessBlip != null && _witnessBlip.Exists())
                {
                    _witnessBlip.Scale = 0.80f;
                    _witnessBlip.IsShortRange = false;
                    _witnessBlip.IsFlashing = true;
                    _witnessBlip.Name = "911 Witness";
                }
            }

            if (_witnessBlip != null && _witnessBlip.Exists())
            {
                // Red only while Dialing with two seconds or less left; every other state,
                // Reacting included, stays yellow.
                bool urgentColor =
                    callMachine.State == WitnessCallState.Dialing &&
                    (callMachine.CallDurationSeconds - callMachine.CallElapsedSeconds) <= 2.0f;

                _witnessBlip.Color = urgentColor ? BlipColor.Red : BlipColor.Yellow;
            }
        }

        /// <summary>
        /// Can be called when no blip exists; it always resets the stored handle, so the next
        /// witness gets a fresh blip.
        /// </summary>
        private void RemoveWitnessBlip()
        {
            if (_witnessBlip != null)
            {
                if (_witnessBlip.Exists())
                {
                    _witnessBlip.Delete();
                }

                _witnessBlip = null;
            }

            _witnessBlipPedHandle = 0;
        }

        /// <summary>
        /// Returns min for values below min and max for values above max; assumes min &lt;= max.
        /// </summary>
        private static float ClampFloat(float value, float min, float max)
        {
            if (value < min) return min;
            return value > max ? max : value;
        }
    }
}
