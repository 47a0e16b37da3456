/*
 * Copies a camera's position and rotation onto the listener each update, using the assigned camera
 * or else the main camera, and skipping the update when neither exists.
 */
using UnityEngine;


namespace Brivatia
{
    public class CameraAudioListener : AudioListenerBase
    {
        // Fields
        [Header("Config")]
        public Camera cameraToFollow;

        // Internal
        Camera currentCamera;

        protected override void OnUpdate() {
            if(cameraToFollow == null)
            {
                // Read on every update, so a change of main camera is followed.
                currentCamera = Camera.main;
            }
            else
            {
                currentCamera = cameraToFollow;
            }

            if (currentCamera == null)
            {
                return;
            }

            transform.position = currentCamera.transform.position;
            transform.rotation = currentCamera.transform.rotation;
        }
    }

}
