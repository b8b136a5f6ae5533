/*
 * Stand-in for the game's script hook (ScriptHookVDotNet v3), not the real library: ped tasks are
 * recorded on the ped (last main task, history, playing animation) instead of being acted out; only
 * leaving a vehicle is carried out, by ScriptHost.Tick.
 */
using System;
using System.Collections.Generic;
using GTA.Math;

namespace GTA
{
    public sealed class TaskInvoker
    {
        private readonly Ped _ped;
        private readonly List<string> _sequence;

        internal TaskInvoker(Ped ped, List<string> sequence)
        {
            _ped = ped;
            _sequence = sequence;
        }

        public void ClearAll()
        {
            _ped?.ClearTasks(false);
        }

        public void ClearSecondary()
        {
            _ped?.ClearTasks(true);
        }

        public void RunTo(Vector3 position, bool ignorePaths, int timeout)
        {
            Record("RunTo " + position);
        }

        public void PlayAnimation(string animDict, string animName, float blendInSpeed, float blendOutSpeed, int duration, AnimationFlags flags, float playbackRate)
        {
            if (_ped != null)
            {
                _ped.PlayingAnimation = animDict + "/" + animName;
                _ped.RecordTask("PlayAnimation " + _ped.PlayingAnimation, false);
            }
        }

        public void PerformSequence(TaskSequence sequence)
        {
            Record("Sequence " + string.Join(", ", sequence.Tasks));
        }

        public void FleeFrom(Ped ped, int duration)
        {
            Record("FleeFrom " + ped.Handle);
        }

        public void WanderAround()
        {
            Record("WanderAround");
        }

        public void WanderAround(Vector3 position, float radius)
        {
            Record("WanderAround " + position);
        }

        /// <summary>
        /// The ped gets out on the next frame if this is still its task (see ScriptHost.Tick).
        /// </summary>
        public void LeaveVehicle(LeaveVehicleFlags flags)
        {
            Record("LeaveVehicle");
        }

        public void DriveTo(Vehicle vehicle, Vector3 target, float radius, float speed, DrivingStyle style)
        {
            Record("DriveTo " + target);
        }

        public void HandsUp(int duration)
        {
            Record("HandsUp");
        }

        public void ReactAndFlee(Ped ped)
        {
            Record("ReactAndFlee " + ped.Handle);
        }

        private void Record(string task)
        {
            if (_sequence != null)
            {
                _sequence.Add(task);
            }
            else
            {
                _ped.RecordTask(task, true);
            }
        }
    }

    /// <summary>
    /// Collects tasks through AddTask until a ped performs them in order.
    /// </summary>
    public sealed class TaskSequence : IDisposable
    {
        public TaskSequence()
        {
            AddTask = new TaskInvoker(null, Tasks);
        }

        public TaskInvoker AddTask { get; }
        internal List<string> Tasks { get; } = new List<string>();

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
