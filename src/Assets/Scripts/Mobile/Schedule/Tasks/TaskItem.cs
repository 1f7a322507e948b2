/*
 * Defines the fixed set of activity kinds a schedule task can take.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace App
{
    public enum ActivityTaskTypes
    {
        CUSTOM,
        DEADLINE,
        EMAIL,
        LUNCH,
        LINKEDIN_CONVERSATION,
        MEETING
    }
}
