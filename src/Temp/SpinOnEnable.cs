/*
 * Spins the object around its local Z axis in linear full turns, one every duration seconds, while
 * enabled. OnEnable starts the loop with a fresh token, and OnDisable cancels and disposes it.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.Threading;
using DG.Tweening;

public class SpinOnEnable : MonoBehaviour
{
    [SerializeField] private float duration = 1f;
    private CancellationTokenSource cts;

    private void OnEnable()
    {
        cts = new CancellationTokenSource();
        SpinForever(cts.Token).Forget();
    }
    private void OnDisable()
    {
        cts?.Cancel(); cts?.Dispose();
    }

    private async UniTaskVoid SpinForever(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            bool done = false;
            // FastBeyond360 makes the tween turn a full 360 degrees rather than take the shortest
            // path, which would give no motion.
            var tween = transform.DOLocalRotate(new Vector3(0, 0, 360), duration, RotateMode.FastBeyond360)
                                 .SetEase(Ease.Linear)
                                 .OnComplete(() => { done = true; });

            await UniTask.WaitUntil(() => done, cancellationToken: token);

            if (token.IsCancellationRequested)
                tween.Kill();
        }
    }
}
