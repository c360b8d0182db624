/*
 * Turns this object's forward axis toward a target a little each frame, by at most speed radians
 * per second, running in LateUpdate after animation has moved things.
 */
using UnityEngine;

namespace TortaRix.Selfie.Tools
{
    [AddComponentMenu("TortaRix/Selfie/Tools/Look At")]
    public class LookAt : MonoBehaviour
    {
        public Transform target;
        public float speed;

        void LateUpdate()
        {
            if (target != null)
            {
                Vector3 targetDir = target.position - transform.position;
                float step = speed * Time.deltaTime;
                Vector3 newDir = Vector3.RotateTowards(transform.forward, targetDir, step, 0.0f);
                Debug.DrawRay(transform.position, newDir, Color.red);
                // LookRotation of a zero vector is not a valid direction, so that case leaves the
                // rotation unchanged.
                if (newDir != Vector3.zero)
                {
                    transform.rotation = Quaternion.LookRotation(newDir);
                }
            }
        }
    }
}
