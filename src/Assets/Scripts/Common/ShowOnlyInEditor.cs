/*
 * At start, leaves the object active only in the Editor install mode and deactivates it in every
 * other mode.
 */
using UnityEngine;

namespace App
{
    public class ShowOnlyInEditor : MonoBehaviour
    {
        void Start()
        {
            if (Application.installMode == ApplicationInstallMode.Editor)
            {
                gameObject.SetActive(true);
                return;
            }

            gameObject.SetActive(false);
        }
    }
}
