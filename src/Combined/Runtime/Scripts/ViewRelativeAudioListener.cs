/*
 * Listener that, on each update, moves to a followed transform plus an offset and turns to match a
 * camera's rotation.
 */
using UnityEngine;


namespace Brivatia
{
    public class ViewRelativeAudioListener : AudioListenerBase
    {
        // Fields
        public Transform followTransform;
        [Header("Positioning")]
        public Vector3 listenerPositionOffset = new Vector3(0, 1.0f, 0);
        
        [Header("Direction")]
        public Camera viewRelativeCamera;

        protected override void OnUpdate() {
            // Skipped when no target is set or the target is this object itself. With the default
            // offset, a target at (2, 0, 5) puts the listener at (2, 1, 5).
            if (followTransform && followTransform != transform)
            {
                var newPosition = followTransform.position;
                newPosition += listenerPositionOffset;

                transform.position = newPosition;
            }

            // Falls back to the main camera when none is assigned, and leaves the rotation
            // unchanged if neither camera exists.
            var cam = viewRelativeCamera ? viewRelativeCamera : Camera.main;

            if (cam) {
                transform.rotation = cam.transform.rotation;
            }
        }
    }
}
