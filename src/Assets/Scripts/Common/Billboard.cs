/*
 * Each frame, turns the object's forward axis along the camera-to-object direction; frames with no
 * main camera, or with the object exactly at the camera, are skipped.
 */
using UnityEngine;

namespace App
{
    public class Billboard : MonoBehaviour
    {
        void Update()
        {

            if (isActiveAndEnabled &&
                gameObject.activeInHierarchy &&
                Camera.main &&
                transform.position - Camera.main.transform.position != Vector3.zero)
            {
                transform.rotation = Quaternion.LookRotation(transform.position - Camera.main.transform.position);
            }
        }
    }
}
