/*
 * Once per second, checks whether this object's position projects in front of the main camera and
 * inside the screen rectangle. On the first hit it schedules the object's destruction after
 * destroyDelay seconds and the loop ends.
 */
using System.Collections;
using UnityEngine;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public class ErrorPrefabDestroyer : MonoBehaviour
    {
        public float destroyDelay = 10;

        WaitForSeconds wait = new WaitForSeconds(1f);

        bool seen = false;

        IEnumerator Start()
        {
            // Screen size is read once, so a later resize does not change the check.
            Rect screenBounds = new Rect(0, 0, Screen.width, Screen.height);

            Camera camera = Camera.main;

            while (!this.seen)
            {
                Vector3 screenPos = camera.WorldToScreenPoint(this.transform.position);

                if (screenPos.z > 0 && screenBounds.Contains(screenPos))
                {
                    this.seen = true;
                    Destroy(this.gameObject, this.destroyDelay);
                }

                yield return this.wait;
            }
        }
    }
}
