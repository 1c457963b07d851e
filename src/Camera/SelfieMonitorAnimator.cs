/*
 * Enlarges a monitor while the player looks toward a lens and shrinks it back when they look away.
 * Each frame Tick measures gaze and dwell time, then moves a 0–1 animation value toward its target
 * and eases it into CurrentScale. AnimatedSize multiplies the SetBaseSize value by that scale.
 */
using UnityEngine;

namespace BonelabCinematicCamera.Camera
{
    public sealed class SelfieMonitorAnimator
    {
        /// <summary>
        /// A dot product threshold: 0.5 means the lens must lie within 60 degrees of the head's
        /// forward.
        /// </summary>
        private const float GazeThreshold = 0.5f;
        private const float ScaleUpDuration = 0.30f;
        private const float ScaleDownDuration = 0.20f;
        private const float GazeDwellTime = 0.08f;
        private const float MaxScale = 1.8f;

        private float _animationT;
        private float _gazeTimer;
        private bool _isActive;

        public float CurrentScale { get; private set; }
        public bool IsExpanded => _animationT > 0.01f;

        private Vector2 _baseSize;

        public void SetBaseSize(Vector2 size)
        {
            _baseSize = size;
        }

        public void Tick(float deltaTime, Vector3 playerHeadPosition,
                        Vector3 playerHeadForward, Vector3 lensPosition, Vector3 lensBackward)
        {
            if (deltaTime <= 0f)
                return;

            Vector3 toLens = lensPosition - playerHeadPosition;
            float distance = toLens.magnitude;

            // The direction is undefined when head and lens nearly coincide, so state stays
            // unchanged.
            if (distance < 0.01f)
                return;

            Vector3 dirToLens = toLens / distance;
            float dot = Vector3.Dot(playerHeadForward, dirToLens);

            // The lens must also be within 4 units, and the gaze must last 0.08 s before
            // activating. Any glance away clears the timer and the active state at once.
            if (dot > GazeThreshold && distance < 4f)
            {
                _gazeTimer += deltaTime;

                if (_gazeTimer >= GazeDwellTime && !_isActive)
                {
                    _isActive = true;
                }
            }
            else
            {
                _gazeTimer = 0f;
                _isActive = false;
            }

            float target = _isActive ? 1f : 0f;
            // Rates are per second of animation value: growing takes 0.30 s and shrinking takes
            // 0.20 s.
            float speed = _isActive ? (1f / ScaleUpDuration) : (1f / ScaleDownDuration);

            if (_animationT < target)
            {
                _animationT = Mathf.Min(_animationT + deltaTime * speed, target);
            }
            else if (_animationT > target)
            {
                _animationT = Mathf.Max(_animationT - deltaTime * speed, target);
            }

            // Ease-out cubic. At t=0.5, eased = 1 - 0.125 = 0.875, so the scale is 1 + 0.8*0.875 =
            // 1.7.
            float eased = 1f - Mathf.Pow(1f - _animationT, 3f);
            CurrentScale = 1f + (MaxScale - 1f) * eased;
        }

        public Vector2 AnimatedSize()
        {
            // A base size that is unset or not positive yields zero rather than a scaled size.
            if (_baseSize.x <= 0f || _baseSize.y <= 0f)
                return Vector2.zero;

            return _baseSize * CurrentScale;
        }

        public void Reset()
        {
            _animationT = 0f;
            _gazeTimer = 0f;
            _isActive = false;
            CurrentScale = 1f;
        }
    }
}
