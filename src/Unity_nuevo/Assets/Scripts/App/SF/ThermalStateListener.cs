/*
 * Shows device temperature warnings. On enable it subscribes to IOSThermal state changes and
 * starts monitoring. On disable it unsubscribes, stops monitoring and stops any repeating warning
 * coroutine. A Critical state opens an acknowledgement popup and creates a critical temperature
 * report, Nominal and Fair stop the repeating coroutine, and Unknown and Serious change nothing.
 */
using System.Collections;
using UnityEngine;


namespace App
{
    public class ThermalStateListener : MonoBehaviour
    {
        [SerializeField] private AppStateMachine stateMachine;


        private Coroutine _seriousPopupInformCoroutineCoroutine;
        /// <summary>
        /// One WaitForSeconds instance is reused on every loop pass, leaving a 300-second gap
        /// between checks.
        /// </summary>
        private WaitForSeconds _waiter = new WaitForSeconds(300f);

        void OnEnable()
        {
            IOSThermal.OnStateChanged += HandleNewStatus;
            IOSThermal.Start();
        }

        void OnDisable()
        {
            IOSThermal.OnStateChanged -= HandleNewStatus;
            IOSThermal.Stop();
            StopSeriousPopupInformCoroutine();
        }

        private void HandleNewStatus(ThermalState state)
        {
            switch (state)
            {
                case ThermalState.Nominal:
                    StopSeriousPopupInformCoroutine();
                    break;

                case ThermalState.Fair:
                    StopSeriousPopupInformCoroutine();
                    break;

                case ThermalState.Unknown:
                case ThermalState.Serious:
                    break;

                case ThermalState.Critical:
                    stateMachine.GotIt_Popup.Open("Warning: Device temperature is critical. iOS may terminate the MelmeBex app");
                    stateMachine.CrashlyticsLogger.CreateCriticalTemperatureReport();
                    break;
            }
        }

        private void StartSeriousPopupInformCoroutine()
        {
            // Stopping any earlier run first keeps at most one warning loop alive.
            StopSeriousPopupInformCoroutine();
            // The coroutine runs on the state machine's MonoBehaviour, so it must be stopped
            // through that same object, as StopSeriousPopupInformCoroutine does.
            _seriousPopupInformCoroutineCoroutine = stateMachine.StartCoroutine(SeriousPopupInformCoroutine());
        }

        private void StopSeriousPopupInformCoroutine()
        {
            if(_seriousPopupInformCoroutineCoroutine == null)
            {
                return;
            }

            stateMachine.StopCoroutine(_seriousPopupInformCoroutineCoroutine);
            _seriousPopupInformCoroutineCoroutine = null;
        }

        private IEnumerator SeriousPopupInformCoroutine()
        {
            while (true)
            {
                ThermalState temperature = IOSThermal.Current;
                // The loop reads the current state on each pass and warns only while it is Serious
                // or Critical, so at lower levels it keeps running quietly until stopped.
                if (temperature == ThermalState.Serious || temperature == ThermalState.Critical)
                {
                    stateMachine.Popup_ErrorMessagePopup.Display("Warning: Device is seriously heated!", 5.0f);
                }
                yield return _waiter;
            }
        }
    }
}
