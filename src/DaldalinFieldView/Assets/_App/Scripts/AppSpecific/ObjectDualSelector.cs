/*
 * Sets disableObject's active state to the opposite of referenceObject's own active flag whenever
 * CheckReferenceObject is called.
 */
using UnityEngine;

namespace App
{
    public class ObjectDualSelector : MonoBehaviour
    {
        [SerializeField] private GameObject referenceObject;
        [SerializeField] private GameObject disableObject;

        public void CheckReferenceObject()
        {
            disableObject.SetActive(!referenceObject.activeSelf);
        }
    }
}
