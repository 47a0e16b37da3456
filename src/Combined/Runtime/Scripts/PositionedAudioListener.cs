/*
 * Listener that stays where its game object is placed, adds no per-update behaviour and draws a
 * red sphere gizmo at its position.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Brivatia
{
    public class PositionedAudioListener : AudioListenerBase
    {
        protected override void OnUpdate() { }

        private void OnDrawGizmos()
        {
            Gizmos.color = Color.red * 0.7f;
            Gizmos.DrawSphere(transform.position, 0.5f);
        }
    }
}
