/*
 * An empty MonoBehaviour: its Start and Update callbacks do nothing.
 */
using UnityEngine;
using TMPro;

public class VisualizeModelData : MonoBehaviour
{
    void Start()
    {
    }

    void Update()
    {
    }
}
