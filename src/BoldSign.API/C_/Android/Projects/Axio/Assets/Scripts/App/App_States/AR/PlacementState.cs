/*
 * Holds the runtime record for one placed product model: its scene object with the fader and
 * twist-rotate components on it, the product data it came from, whether it is selected, and the
 * loading progress and texture of its icon.
 */
using Firebase.Auth;
using Firebase.Firestore;
using Lean.Touch;
using Niantic.Lightship.AR.NavigationMesh;
using Niantic.Lightship.AR.Occlusion;
using Niantic.Lightship.AR.PersistentAnchors;
using Niantic.Lightship.AR.XRSubsystems;
using UnityEngine;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;
using DG.Tweening;
using Shapes;
using UnityEngine.EventSystems;
using Input = UnityEngine.Input;

namespace App
{
    public class SpawnedModel
    {
        public GameObject ModelObject;
        public ObjectFader Fader;
        public LeanTwistRotateAxis RotateAxis;
        public ProductModel ProductModel;
        
        public bool Selected;

        public bool IsIconLoading;
        public float IconProgress;

        public Texture Texture;
    }
}
